/*
 * Writes one journal entry and keeps the account and VAT totals in step with it, all through the
 * caller's command. PNotaDb is the header, and its row_list holds PNotaRowDb lines, each of which
 * may carry PNotaCcoDb cost-centre splits; the seven numbered VAT slots on the header become
 * PNotaIvaDb lines when stored. Totals live in TotContiDb records keyed by master, account,
 * subaccount, section and calendar year, in TotIvaDb records keyed by VAT code, section and
 * competence year, and in TotSezioniDb records holding protocol counters. An update first takes
 * the stored version out of every total and deletes its rows, then posts the new version as if it
 * were fresh, so reversal and posting must follow identical rules. The client and supplier masters
 * from GetImpoOptions decide how rows and counterparties are classified throughout.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    public partial class PNotaDb
    {


		/// <summary>
		/// Saves, rewrites or deletes one journal entry, depending on msg, using the caller's
		/// command and its transaction. The work runs in a fixed order: check the entry, read and
		/// lock the stored version, make sure every totals record exists, take the stored version
		/// out of the totals, post the new version, then write the header and its child rows. Every
		/// step throws RsaException on failure. Rows may already have been changed when it throws,
		/// so the caller must roll back. On insert and update, pno is reloaded from the database
		/// before returning.
		/// </summary>
		public static void Write(ref OdbcCommand cmd, DbMessage msg, ref PNotaDb pno, ref Object obj, bool joined = false)
		{
			// pno_old receives the stored version only for the messages that read it: update,
			// rewrite, RICREA, delete and the two header-only messages. On insert it keeps its
			// default values, and none of the steps that read it run.
			PNotaDb pno_old = new PNotaDb();
			// list_old is filled only inside the block that reads the stored version, before the
			// stored rows are deleted. Both the check that totals records exist and the reversal
			// of row amounts walk this list.
			List<PNotaRowDb> list_old = new List<PNotaRowDb>();
			// DbUtils.Trim is applied to the whole entry before any field below is padded, split
			// or compared, so those steps work on its output.
			DbUtils.Trim(ref pno);
			// The document number is left-padded to 20 characters and the spaces are turned into
			// zeros, so "123" becomes seventeen zeros followed by 123. Spaces inside the value
			// also become zeros.
			pno.pno_paddoc = pno.pno_paddoc.PadLeft(20);
			// PadLeft never shortens a string. A document number of 20 or more characters keeps
			// its length and only has its spaces turned into zeros.
			pno.pno_paddoc = pno.pno_paddoc.Replace(' ', '0');
			// pno_desc is cleared on every call, so a value sent by the client is dropped. It is
			// only refilled from the overflow of pno_des_cau.
			pno.pno_desc = "";
			// Only the first 30 characters of the causal description are kept in pno_des_cau.
			// Everything past them goes into pno_desc. The two are joined again when rows get a
			// default causal description.
			if (pno.pno_des_cau.Length > 30)
			{
				// For example, a 45-character causal description keeps characters 0 to 29 in
				// pno_des_cau and moves the last 15 into pno_desc.
				pno.pno_desc = pno.pno_des_cau.Substring(30);
				pno.pno_des_cau = pno.pno_des_cau.Substring(0, 30);
			}
			// A clear request is handled as a delete from here on.
			if (msg == DbMessage.DB_CLEAR)
				msg = DbMessage.DB_DELETE;
			// *************************************
			// * Controlla vincoli tabella Options *
			// *************************************
			if (DbUtils.GetImpoOptions().dit_mas_for == 0)
				throw new RsaException(RsaException.ImpoMasForMsg, RsaException.ImpoMasForErr);
			// These option checks run before any read or write. Later code tells client rows from
			// supplier rows only by comparing row_mas with dit_mas_cli and dit_mas_for, so both
			// must be set.
			if (DbUtils.GetImpoOptions().dit_mas_cli == 0)
				throw new RsaException(RsaException.ImpoMasCliMsg, RsaException.ImpoMasCliErr);
			// With equal masters a row could not be told apart. Where the code branches on the two
			// values, the client test comes first, so every such row would be handled as a client
			// row.
			if (DbUtils.GetImpoOptions().dit_mas_cli == DbUtils.GetImpoOptions().dit_mas_for)
				throw new RsaException(RsaException.ImpoMasUgualeMsg, RsaException.ImpoMasUgualeErr);
			// **************************************
			// * Controllo riscrittura dati records *
			// **************************************
			if (msg == DbMessage.DB_RISCRIVI)
			{
				// Protocol-only rewrite: checks the stored version, updates only the header and
				// returns without touching totals or child rows.
				if (!Search(ref cmd, pno.pno_codice, ref pno_old, false, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				// The caller's pno_last_update must equal the stored one. If another save changed
				// the entry after the caller read it, the values differ and the write is refused
				// with ModifiedErr before anything is written.
				if (pno_old.pno_last_update != pno.pno_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
				// The header is written with DB_REWRITE from the caller's values. The key
				// parameter is added after SqlCommand returns, so it binds to the placeholder in
				// the WHERE text, which ODBC fills by position.
				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_REWRITE, ref pno, "admin.pnota1", "WHERE pno_codice = ?");
				cmd.Parameters.Add("codice", OdbcType.Int).Value = pno.pno_codice;
				cmd.ExecuteNonQuery();
				// This branch returns before the logic checks. A header-only rewrite therefore
				// skips the causal, counterparty, VAT and row checks and leaves every total as it
				// is. Reload gets joined set to true, whatever the caller passed.
				Reload(ref cmd, ref pno, true);
				return;
			}
			// **************************************
			// * Aggiorna protocollo registrazione *
			// **************************************
			if (msg == DbMessage.DB_PROTOCOL)
			{
				// Unlike the branch above there is no return here. After the header update, the
				// code below still runs with msg set to DB_PROTOCOL.
				if (!Search(ref cmd, pno.pno_codice, ref pno_old, false, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				// This is the same stale-version test as in the rewrite branch. A last_update that
				// differs from the stored one throws ModifiedErr.
				if (pno_old.pno_last_update != pno.pno_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
				// Nothing later writes for DB_PROTOCOL: it is in none of the message lists below
				// and has no case in the final switch. The rest of the method only runs the
				// checks, and any of them can still throw after this header update has run.
				cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_REWRITE, ref pno, "admin.pnota1", "WHERE pno_codice = ?");
				cmd.Parameters.Add("codice", OdbcType.Int).Value = pno.pno_codice;
				cmd.ExecuteNonQuery();
				// Reload gets joined set to true here, as in the rewrite branch, before the logic
				// checks below run on pno.
				Reload(ref cmd, ref pno, true);
			}
			// ***********************
			// * Controlli di logica *
			// ***********************
			CauContDb cac_old = new CauContDb();
			// The causal decides the register, the VAT and reverse-charge flags, split payment and
			// the counterparty kind. The values sent by the client are overwritten.
			if (pno.pno_cau == 0 || !CauContDb.Search(ref cmd, pno.pno_cau, ref cac_old, false, false))
				throw new RsaException(RsaException.CauContMsg, RsaException.CauContErr);
			// pno_reg comes from the causal. It later feeds row_reg, piv_reg and, on insert, the
			// choice of protocol counter, so changing the causal changes all three.
			pno.pno_reg = cac_old.cac_reg;
			pno.pno_cau_iva = cac_old.cac_iva;
			pno.pno_cau_riv = cac_old.cac_riv;
			pno.pno_split_payment = cac_old.cac_split_payment;
			// pno_rel is taken from cac_cli_for. Whether the entry needs a client, a supplier or
			// no counterparty therefore depends on the causal alone, not on what the client sent.
			pno.pno_rel = cac_old.cac_cli_for;
			// Only "C" and "P" are kept as VAT month modes. Any other value, including lower case,
			// becomes "C". The comparison is case-sensitive.
			if (String.Compare(pno.pno_mese_iva, "C", StringComparison.CurrentCulture) != 0 && String.Compare(pno.pno_mese_iva, "P", StringComparison.CurrentCulture) != 0)
				pno.pno_mese_iva = "C";
			// Section 0 is treated as section 1.
			if (pno.pno_sez == 0)
				pno.pno_sez = 1;
			if (pno.pno_des_cau.Length > 30)
			{
				pno.pno_desc = pno.pno_des_cau.Substring(30, 30);
				pno.pno_des_cau = pno.pno_des_cau.Substring(0, 30);
				pno.pno_des_cau = pno.pno_des_cau.Trim();
				pno.pno_desc = pno.pno_desc.Trim();
			}
			// pno_rel 0 is a client, 1 is a supplier and 2 is neither. Suppliers also need a
			// payment. Entries with neither may not name a counterparty, and their payment fields
			// are cleared.
			if (pno.pno_rel == 0 && pno.pno_cli_for == 0)
				throw new RsaException(RsaException.ClientiMsg, RsaException.ClientiErr);
			// A relation of 1 needs a supplier code. For example, pno_rel 1 with pno_cli_for 0
			// throws FornitoriErr before the payment test is reached.
			if (pno.pno_rel == 1 && pno.pno_cli_for == 0)
				throw new RsaException(RsaException.FornitoriMsg, RsaException.FornitoriErr);
			// Only supplier entries must name a payment. Client entries may leave pno_pag at 0.
			if (pno.pno_rel == 1 && pno.pno_pag == 0)
				throw new RsaException(RsaException.PagamentiMsg, RsaException.PagamentiErr);
			// With no counterparty relation, a non-zero pno_cli_for is refused rather than
			// ignored.
			if (pno.pno_rel == 2 && pno.pno_cli_for != 0)
				throw new RsaException(RsaException.CaucontRelMsg, RsaException.CaucontRelErr);
			if (pno.pno_rel == 2)
			{
				// The payment code and date are cleared, so a value sent for an entry with no
				// counterparty is never stored.
				pno.pno_pag = 0;
				pno.pno_data_pag = null;
			}
			// A causal without VAT allows no VAT code in any of the seven slots. A VAT causal
			// needs at least one.
			if (pno.pno_cau_iva == 0)
			{
				// l becomes true if any of the seven VAT codes is non-zero. For example, if only
				// pno_iva_4 is set, l is true and a non-VAT causal then throws.
				bool l = pno.pno_iva_0 != 0;
				if (pno.pno_iva_1 != 0)
					l = true;
				if (pno.pno_iva_2 != 0)
					l = true;
				if (pno.pno_iva_3 != 0)
					l = true;
				if (pno.pno_iva_4 != 0)
					l = true;
				if (pno.pno_iva_5 != 0)
					l = true;
				if (pno.pno_iva_6 != 0)
					l = true;
				if (l)
					throw new RsaException(RsaException.CaucontNoIvalMsg, RsaException.CaucontNoIvaErr);
			}
			else
			{
				// This is the same scan as above. Here all seven codes at zero throws, because a
				// VAT causal needs at least one filled slot.
				bool l = pno.pno_iva_0 != 0;
				if (pno.pno_iva_1 != 0)
					l = true;
				if (pno.pno_iva_2 != 0)
					l = true;
				if (pno.pno_iva_3 != 0)
					l = true;
				if (pno.pno_iva_4 != 0)
					l = true;
				if (pno.pno_iva_5 != 0)
					l = true;
				if (pno.pno_iva_6 != 0)
					l = true;
				if (!l)
					throw new RsaException(RsaException.CaucontIvalMsg, RsaException.CaucontIvaErr);
			}
			// A null row list is rejected. An empty list is allowed and simply stores no rows.
			if (pno.row_list == null)
				throw new RsaException(RsaException.RowsEmptyMsg, RsaException.RowsEmptyErr);
			// ********************************************
			// * Legge registrazione presente in archivio *
			// ********************************************
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_REWRITE || msg == DbMessage.DB_RICREA || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_DELETE)
			{
				// Update, rewrite, RICREA and delete all need the stored version. A missing entry
				// throws DeletedErr. The search result also supplies the old counterparty,
				// section, date and VAT slots that the reversal uses.
				if (!Search(ref cmd, pno.pno_codice, ref pno_old, false, true))
					throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
				// The version test is repeated here because update, RICREA and delete reach this
				// point without passing through the header-only branches above.
				if (pno_old.pno_last_update != pno.pno_last_update)
					throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
				// These selects carry the write-lock clause and are run only to lock the child
				// rows of the entry. Their results are thrown away.
				cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.pnotaim1 WHERE pni_codice = :codice " + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim(), 0, 0);
				// Parameters are cleared before each statement because cmd is shared by every
				// step. Without the clear, leftover parameters from the previous statement would
				// be bound as well.
				cmd.Parameters.Clear();
				cmd.Parameters.Add("codice", OdbcType.Int).Value = pno_old.pno_codice;
				// The six tables locked here, plus pnotaro2 below, are the same child tables that
				// the delete case empties at the end.
				cmd.ExecuteNonQuery();
				cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.pnotaall WHERE pat_pno = :codice  " + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim(), 0, 0);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("codice", OdbcType.Int).Value = pno_old.pno_codice;
				cmd.ExecuteNonQuery();
				cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.pnotacoi WHERE coi_pno = :codice  " + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim(), 0, 0);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("codice", OdbcType.Int).Value = pno_old.pno_codice;
				cmd.ExecuteNonQuery();
				cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.pnotacor WHERE cor_pno = :codice  " + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim(), 0, 0);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("codice", OdbcType.Int).Value = pno_old.pno_codice;
				cmd.ExecuteNonQuery();
				cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.pnotacco WHERE pco_codice = :codice  " + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim(), 0, 0);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("codice", OdbcType.Int).Value = pno_old.pno_codice;
				cmd.ExecuteNonQuery();
				cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.pnotaiv1 WHERE piv_codice = :codice  " + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim(), 0, 0);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("codice", OdbcType.Int).Value = pno_old.pno_codice;
				cmd.ExecuteNonQuery();
				// The old rows are kept in list_old because they are deleted further down, and
				// they are needed to take their amounts out of the totals.
				cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.pnotaro2 WHERE row_codice = :codice ORDER BY row_codice, row_idx  " + DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim(), 0, 0);
				cmd.Parameters.Clear();
				cmd.Parameters.Add("codice", OdbcType.Int).Value = pno_old.pno_codice;
				// Rows are read in row_idx order, so list_old keeps the stored order of the rows.
				OdbcDataReader reader = cmd.ExecuteReader();
				while (reader.Read())
				{
					PNotaRowDb row = new PNotaRowDb();
					// The same exclusion list from GetJoinExcludeFields is passed here and to the
					// row inserts further down.
					DbUtils.SqlRead(ref reader, ref row, PNotaRowDb.GetJoinExcludeFields(), false);
					list_old.Add(row);
				}
				// The reader is closed before cmd runs its next statement, since every later step
				// reuses the same command.
				reader.Close();
				// ******************************
				// * Aggiorna saldi contabili *
				// ******************************
				if (pno_old.pno_rel == 0 && pno_old.pno_cli_for != 0)
				{
					// *****************
					// * Anagrafica *
					// *****************
					ClientiDb cli = new ClientiDb();
					// The client is read because its account, from ClientiDb.GetConto, is part of
					// the totals key. A client that no longer exists throws NotFoundErr here.
					if (!ClientiDb.Search(ref cmd, pno_old.pno_cli_for, ref cli, false, false))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					// **********************
					// * Crea/Aggiorna Mastro *
					// **********************
					TotContiDb tot = new TotContiDb();
					// The key uses the old counterparty, the old section and the calendar year of
					// the old date. For example, an entry for client 10 on section 1 is looked up
					// under master dit_mas_cli, the client's account, subaccount 10, section 1 and
					// that year.
					if (!TotContiDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_mas_cli, ClientiDb.GetConto(cli), pno_old.pno_cli_for, pno_old.pno_sez, pno_old.pno_data.Year,
						ref tot, false))
					{
						// A missing record is initialised before its key is set, so it is inserted
						// with the key fields filled and the rest as Initialize leaves them.
						DbUtils.Initialize(ref tot);
						tot.tco_mas = DbUtils.GetImpoOptions().dit_mas_cli;
						tot.tco_con = ClientiDb.GetConto(cli);
						tot.tco_sot = pno_old.pno_cli_for;
						tot.tco_sez = pno_old.pno_sez;
						tot.tco_anno = pno_old.pno_data.Year;
						// The record only has to exist at this point. The reversal further down
						// throws NotFoundErr when it is missing, so this step must run first.
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref tot, "admin.totconti");
						cmd.ExecuteNonQuery();
					}
				}
				if (pno_old.pno_rel == 1 && pno_old.pno_cli_for != 0)
				{
					// *****************
					// * Anagrafica *
					// *****************
					FornitoriDb for1 = new FornitoriDb();
					// This is the supplier counterpart of the client block, keyed on dit_mas_for
					// and FornitoriDb.GetConto. Again the record is only created here and changed
					// later in the reversal.
					if (!FornitoriDb.Search(ref cmd, pno_old.pno_cli_for, ref for1, false, false))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					// **********************
					// * Crea/Aggiorna Mastro *
					// **********************
					TotContiDb tot = new TotContiDb();
					if (!TotContiDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_mas_for, FornitoriDb.GetConto(for1), pno_old.pno_cli_for, pno_old.pno_sez, pno_old.pno_data.Year,
						ref tot, false))
					{
						DbUtils.Initialize(ref tot);
						tot.tco_mas = DbUtils.GetImpoOptions().dit_mas_for;
						tot.tco_con = FornitoriDb.GetConto(for1);
						tot.tco_sot = pno_old.pno_cli_for;
						tot.tco_sez = pno_old.pno_sez;
						tot.tco_anno = pno_old.pno_data.Year;
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref tot, "admin.totconti");
						cmd.ExecuteNonQuery();
					}
				}
				// There are seven VAT slots. Slot 0 falls into the default branch. A slot is used
				// only when its VAT code is non-zero.
				for (int i = 0; i < 7; i++)
				{
					// iva is the VAT code of slot i. Slot 0 is read in the default branch, so each
					// value from 0 to 6 maps to exactly one slot.
					int iva = 0;
					switch (i)
					{
						case 1:
							iva = pno_old.pno_iva_1;
							break;
						case 2:
							iva = pno_old.pno_iva_2;
							break;
						case 3:
							iva = pno_old.pno_iva_3;
							break;
						case 4:
							iva = pno_old.pno_iva_4;
							break;
						case 5:
							iva = pno_old.pno_iva_5;
							break;
						case 6:
							iva = pno_old.pno_iva_6;
							break;
						default:
							iva = pno_old.pno_iva_0;
							break;
					}
					if (iva != 0)
					{
						// The VAT reversal below throws NotFoundErr when this record is missing,
						// so it is created here first.
						TotIvaDb tiv = new TotIvaDb();
						// The VAT totals are keyed by code, section and the competence year, not
						// the calendar year of the entry date.
						if (!TotIvaDb.Search(ref cmd, iva, pno_old.pno_sez, AnnoCompetenza(pno_old.pno_data, pno_old.pno_mese_iva), ref tiv, false))
						{
							// Only the key fields of the new VAT totals record are set before the
							// insert.
							tiv.tiv_codice = iva;
							tiv.tiv_sez = pno_old.pno_sez;
							tiv.tiv_anno = AnnoCompetenza(pno_old.pno_data, pno_old.pno_mese_iva);
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref tiv, "admin.totiva2");
							cmd.ExecuteNonQuery();
						}
					}
				}
				// These checks and inserts make sure the master, account and subaccount totals of
				// every old row exist before the reversal reads them. On client and supplier
				// masters the subaccount is a counterparty, so it is not looked up among the
				// subaccounts.
				foreach (PNotaRowDb row in list_old)
				{
					MastriDb mas = null;
					ContiDb con = null;
					SotconDb sot = null;
					TotContiDb tot = null;
					// Each old row must still point to an existing master and account. A row whose
					// master or account has since been removed stops the save with NotFoundErr.
					if (!MastriDb.Search(ref cmd, row.row_mas, ref mas, false))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					if (!ContiDb.Search(ref cmd, row.row_mas, row.row_con, ref con, false, false))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					// On a client or supplier master the row's subaccount is the counterparty
					// code, so only rows on other masters are checked against the subaccount
					// table.
					if (row.row_mas != DbUtils.GetImpoOptions().dit_mas_cli && row.row_mas != DbUtils.GetImpoOptions().dit_mas_for)
						if (!SotconDb.Search(ref cmd, row.row_mas, row.row_con, row.row_sot, ref sot, false, false))
							throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					// **********************
					// * Crea/Aggiorna Mastro *
					// **********************
					if (!TotContiDb.Search(ref cmd, row.row_mas, 0, 0, pno_old.pno_sez, pno_old.pno_data.Year, ref tot, false))
					{
						// The master-level record has both account and subaccount set to 0.
						TotContiDb nuovo = new TotContiDb();
						nuovo.tco_mas = row.row_mas;
						nuovo.tco_con = 0;
						nuovo.tco_sot = 0;
						nuovo.tco_sez = pno_old.pno_sez;
						nuovo.tco_anno = pno_old.pno_data.Year;
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref nuovo, "admin.totconti");
						cmd.ExecuteNonQuery();
					}
					// **********************
					// * Crea/Aggiorna Conto *
					// **********************
					if (!TotContiDb.Search(ref cmd, row.row_mas, row.row_con, 0, pno_old.pno_sez, pno_old.pno_data.Year, ref tot, false))
					{
						// The account-level record carries the row's account and a subaccount of
						// 0.
						TotContiDb nuovo = new TotContiDb();
						nuovo.tco_mas = row.row_mas;
						nuovo.tco_con = row.row_con;
						nuovo.tco_sot = 0;
						nuovo.tco_sez = pno_old.pno_sez;
						nuovo.tco_anno = pno_old.pno_data.Year;
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref nuovo, "admin.totconti");
						cmd.ExecuteNonQuery();
					}
					// *************************
					// * Crea/Aggiorna Sottocto *
					// *************************
					if (!TotContiDb.Search(ref cmd, row.row_mas, row.row_con, row.row_sot, pno_old.pno_sez, pno_old.pno_data.Year, ref tot, false))
					{
						// The subaccount-level record carries the full key. Together with the two
						// above, every old row has a record at all three levels for the old
						// section and year.
						TotContiDb nuovo = new TotContiDb();
						nuovo.tco_mas = row.row_mas;
						nuovo.tco_con = row.row_con;
						nuovo.tco_sot = row.row_sot;
						nuovo.tco_sez = pno_old.pno_sez;
						nuovo.tco_anno = pno_old.pno_data.Year;
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref nuovo, "admin.totconti");
						cmd.ExecuteNonQuery();
					}
				}
			}
			// **********************
			// * Verifica dati input *
			// **********************
			String newdittane = "";
			// Insert, update, RICREA and rewrite all go through the same lookups. A missing
			// section, payment, counterparty, master, account, cost centre or job stops the save
			// before any totals are touched.
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_RICREA || msg == DbMessage.DB_REWRITE)
			{
				SezioniDb sez = null;
				PagamentiDb pag = null;
				// Only insert reads the company record again.
				if (msg == DbMessage.DB_INSERT)
				{
					DitteDb dit = new DitteDb();
					// The company is looked up by the code and year held in the current options. A
					// missing company stops the insert with NotFoundErr.
					if (!DitteDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_codice, DbUtils.GetImpoOptions().dit_anno, ref dit, false))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					// On insert the company record is read again and stored in
					// Program.facile_db_impo. This changes shared state that later code reads
					// through GetImpoOptions.
					Program.facile_db_impo = dit;
				}
				// pno_sez was raised from 0 to 1 above, so an entry sent with no section is
				// checked against section 1.
				if (!SezioniDb.Search(ref cmd, pno.pno_sez, ref sez, false))
					throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
				// For an entry with no counterparty, pno_pag was forced to 0 above, so this lookup
				// is then made for payment code 0.
				if (!PagamentiDb.Search(ref cmd, pno.pno_pag, ref pag, false))
					throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
				if (pno.pno_rel == 0 && pno.pno_cli_for != 0)
				{
					// *****************
					// * Anagrafica *
					// *****************
					TotContiDb tot = null;
					ClientiDb cli = new ClientiDb();
					// A missing client throws ClientiErr here. The old-version path throws
					// NotFoundErr for the same case.
					if (!ClientiDb.Search(ref cmd, pno.pno_cli_for, ref cli, false, false))
						throw new RsaException(RsaException.ClientiMsg, RsaException.ClientiErr);
					// The counterparty's name is kept in newdittane and later copied into row_clfo
					// on rows that are not client or supplier rows.
					newdittane = cli.cli_desc;
					// **********************
					// * Crea/Aggiorna Mastro *
					// **********************
					if (!TotContiDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_mas_cli, ClientiDb.GetConto(cli), pno.pno_cli_for, pno.pno_sez, pno.pno_data.Year,
						ref tot, false))
					{
						// The posting step updates this record and throws NotFoundErr if it is
						// missing, so it is created here when absent.
						TotContiDb nuovo = new TotContiDb();
						nuovo.tco_mas = DbUtils.GetImpoOptions().dit_mas_cli;
						nuovo.tco_con = ClientiDb.GetConto(cli);
						nuovo.tco_sot = pno.pno_cli_for;
						nuovo.tco_sez = pno.pno_sez;
						nuovo.tco_anno = pno.pno_data.Year;
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref nuovo, "admin.totconti");
						cmd.ExecuteNonQuery();
					}
				}
				if (pno.pno_rel == 1 && pno.pno_cli_for != 0)
				{
					// *****************
					// * Anagrafica *
					// *****************
					TotContiDb tot = null;
					FornitoriDb for1 = new FornitoriDb();
					// This is the supplier version of the same step. It throws FornitoriErr if the
					// supplier is missing, and the supplier's name goes to newdittane.
					if (!FornitoriDb.Search(ref cmd, pno.pno_cli_for, ref for1, false, false))
						throw new RsaException(RsaException.FornitoriMsg, RsaException.FornitoriErr);
					newdittane = for1.for_desc;
					// **********************
					// * Crea/Aggiorna Mastro *
					// **********************
					if (!TotContiDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_mas_for, FornitoriDb.GetConto(for1), pno.pno_cli_for, pno.pno_sez, pno.pno_data.Year,
						ref tot, false))
					{
						TotContiDb nuovo = new TotContiDb();
						nuovo.tco_mas = DbUtils.GetImpoOptions().dit_mas_for;
						nuovo.tco_con = FornitoriDb.GetConto(for1);
						nuovo.tco_sot = pno.pno_cli_for;
						nuovo.tco_sez = pno.pno_sez;
						nuovo.tco_anno = pno.pno_data.Year;
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref nuovo, "admin.totconti");
						cmd.ExecuteNonQuery();
					}
				}
				for (int i = 0; i < 7; i++)
				{
					int iva = 0;
					switch (i)
					{
						case 1:
							iva = pno.pno_iva_1;
							break;
						case 2:
							iva = pno.pno_iva_2;
							break;
						case 3:
							iva = pno.pno_iva_3;
							break;
						case 4:
							iva = pno.pno_iva_4;
							break;
						case 5:
							iva = pno.pno_iva_5;
							break;
						case 6:
							iva = pno.pno_iva_6;
							break;
						default:
							iva = pno.pno_iva_0;
							break;
					}
					if (iva != 0)
					{
						TotIvaDb tiv = new TotIvaDb();
						// The competence year is worked out from the new date and the VAT month
						// mode, which was forced to C or P above. The same call is used when the
						// record is created and when it is posted.
						if (!TotIvaDb.Search(ref cmd, iva, pno.pno_sez, AnnoCompetenza(pno.pno_data, pno.pno_mese_iva), ref tiv, false))
						{
							tiv.tiv_codice = iva;
							tiv.tiv_sez = pno.pno_sez;
							tiv.tiv_anno = AnnoCompetenza(pno.pno_data, pno.pno_mese_iva);
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref tiv, "admin.totiva2");
							cmd.ExecuteNonQuery();
						}
					}
				}
				// This creates any missing totals records for the new rows so the posting further
				// down only has to read and update them.
				foreach (PNotaRowDb row in pno.row_list)
				{
					MastriDb mas = null;
					ContiDb con = null;
					SotconDb sot = null;
					TotContiDb tot = null;
					// This loop checks every row in row_list without the amount filter used when
					// rows are stored. Even rows that will later be skipped must name an existing
					// master and account.
					if (!MastriDb.Search(ref cmd, row.row_mas, ref mas, false))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					if (!ContiDb.Search(ref cmd, row.row_mas, row.row_con, ref con, false, false))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					// As for the old rows, a client or supplier row is not looked up among the
					// subaccounts, because its subaccount is the counterparty code.
					if (row.row_mas != DbUtils.GetImpoOptions().dit_mas_cli && row.row_mas != DbUtils.GetImpoOptions().dit_mas_for)
						if (!SotconDb.Search(ref cmd, row.row_mas, row.row_con, row.row_sot, ref sot, false, false))
							throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					// **********************
					// * Crea/Aggiorna Mastro *
					// **********************
					if (!TotContiDb.Search(ref cmd, row.row_mas, 0, 0, pno.pno_sez, pno.pno_data.Year, ref tot, false))
					{
						// The three levels are created for the new section and year. These may
						// differ from the old ones when the entry was moved.
						TotContiDb nuovo = new TotContiDb();
						nuovo.tco_mas = row.row_mas;
						nuovo.tco_con = 0;
						nuovo.tco_sot = 0;
						nuovo.tco_sez = pno.pno_sez;
						nuovo.tco_anno = pno.pno_data.Year;
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref nuovo, "admin.totconti");
						cmd.ExecuteNonQuery();
					}
					// **********************
					// * Crea/Aggiorna Conto *
					// **********************
					if (!TotContiDb.Search(ref cmd, row.row_mas, row.row_con, 0, pno.pno_sez, pno.pno_data.Year, ref tot, false))
					{
						TotContiDb nuovo = new TotContiDb();
						nuovo.tco_mas = row.row_mas;
						nuovo.tco_con = row.row_con;
						nuovo.tco_sot = 0;
						nuovo.tco_sez = pno.pno_sez;
						nuovo.tco_anno = pno.pno_data.Year;
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref nuovo, "admin.totconti");
						cmd.ExecuteNonQuery();
					}
					// *************************
					// * Crea/Aggiorna Sottocto *
					// *************************
					if (!TotContiDb.Search(ref cmd, row.row_mas, row.row_con, row.row_sot, pno.pno_sez, pno.pno_data.Year, ref tot, false))
					{
						TotContiDb nuovo = new TotContiDb();
						nuovo.tco_mas = row.row_mas;
						nuovo.tco_con = row.row_con;
						nuovo.tco_sot = row.row_sot;
						nuovo.tco_sez = pno.pno_sez;
						nuovo.tco_anno = pno.pno_data.Year;
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref nuovo, "admin.totconti");
						cmd.ExecuteNonQuery();
					}
					// Every cost-centre split must point to an existing cost centre and job.
					if (row.pco_list != null)
					{
						// Each split is checked whatever its amount, although only splits with a
						// non-zero amount are stored later.
						foreach (PNotaCcoDb pco in row.pco_list)
						{
							CenCostoDb cco = null;
							CommesseDb cms = null;
							if (!CenCostoDb.Search(ref cmd, pco.pco_cco, ref cco, false))
								throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
							if (!CommesseDb.Search(ref cmd, pco.pco_cms, ref cms, false, false))
								throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
						}
					}
				}
			}
			// *************************************************
			// * Aggiorna descrizione clifor in movimenti di prima nota *
			// *************************************************
			if (msg != DbMessage.DB_DELETE)
			{
				foreach (PNotaRowDb row in pno.row_list)
				{
					// Only rows that have a master and an empty description get one. A description
					// supplied by the caller is kept.
					if (row.row_mas != 0 && String.Compare(row.row_des, "", StringComparison.CurrentCulture) == 0)
					{
						// On the client master row_sot is the client code, so the client's name
						// becomes the row description.
						if (row.row_mas == DbUtils.GetImpoOptions().dit_mas_cli)
						{
							ClientiDb cli = new ClientiDb();
							if (!ClientiDb.Search(ref cmd, row.row_sot, ref cli, false, false))
								throw new RsaException(RsaException.ClientiMsg, RsaException.ClientiErr);
							else
								row.row_des = cli.cli_desc;
						}
						else if (row.row_mas == DbUtils.GetImpoOptions().dit_mas_for)
						{
							FornitoriDb for1 = new FornitoriDb();
							// The supplier master works the same way and throws FornitoriErr if
							// the supplier is missing.
							if (!FornitoriDb.Search(ref cmd, row.row_sot, ref for1, false, false))
								throw new RsaException(RsaException.FornitoriMsg, RsaException.FornitoriErr);
							row.row_des = for1.for_desc;
						}
						else
						{
							// Any other master takes sot_desc1 of the subaccount named by the
							// row's master, account and subaccount.
							SotconDb sot = new SotconDb();
							if (!SotconDb.Search(ref cmd, row.row_mas, row.row_con, row.row_sot, ref sot, false, false))
								throw new RsaException(RsaException.SotconMsg, RsaException.SotconErr);
							else
								row.row_des = sot.sot_desc1;
						}
					}
				}
			}
			// ******************************
			// * Aggiorna saldi contabili *
			// ******************************
			if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE)
			{
				// The reversal uses only pno_old, so a change of counterparty, section or date
				// moves amounts between keys. For example, moving an entry from client 10 to
				// client 12 takes its totals out of client 10 here, and the posting below adds
				// them to client 12.
				if (pno_old.pno_rel == 0 && pno_old.pno_cli_for != 0)
				{
					// *****************
					// * Anagrafica *
					// *****************
					ClientiDb cli = new ClientiDb();
					// The record read into tot keeps all its other totals. Only the fields changed
					// below differ when it is written back.
					TotContiDb tot = new TotContiDb();
					if (!ClientiDb.Search(ref cmd, pno_old.pno_cli_for, ref cli, false, false))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					// **********************
					// * Crea/Aggiorna Mastro *
					// **********************
					if (!TotContiDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_mas_cli, ClientiDb.GetConto(cli), pno_old.pno_cli_for, pno_old.pno_sez, pno_old.pno_data.Year,
						ref tot, false))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					// Each annual amount is taken out once. For example, an old taxable total of
					// 100 lowers tco_impo_ann from 250 to 150, and the posting of the new version
					// later adds its own total back.
					tot.tco_impo_ann -= pno_old.pno_tot_imp;
					tot.tco_imposta_ann -= pno_old.pno_tot_iva;
					// Client masters fold the non_82 amount into the exempt total. Supplier
					// masters keep it in its own non-taxable total. This split must match the
					// posting code further down, or reversals and postings drift apart.
					tot.tco_esente_ann -= pno_old.pno_tot_esente + pno_old.pno_tot_non_imp + pno_old.pno_tot_non_82;
					// The document counters follow the sign of the document total. A negative
					// total counts as a credit note and a positive total as an invoice. A zero
					// total changes neither counter.
					if (pno_old.pno_tot_doc < 0)
						tot.tco_note_ann--;
					if (pno_old.pno_tot_doc > 0)
						tot.tco_fat_ann--;
					// The five key parameters are added after SqlCommand returns, in the same
					// order as the placeholders in the WHERE text: master, account, subaccount,
					// section and year.
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref tot, "admin.totconti", "WHERE tco_mas = ? AND tco_con = ? AND tco_sot = ? AND tco_sez = ? AND tco_anno = ?");
					cmd.Parameters.Add("@mas", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_mas_cli;
					cmd.Parameters.Add("@con", OdbcType.Int).Value = ClientiDb.GetConto(cli);
					cmd.Parameters.Add("@sot", OdbcType.Int).Value = pno_old.pno_cli_for;
					cmd.Parameters.Add("@sez", OdbcType.Int).Value = pno_old.pno_sez;
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = pno_old.pno_data.Year;
					cmd.ExecuteNonQuery();
				}
				if (pno_old.pno_rel == 1 && pno_old.pno_cli_for != 0)
				{
					// *****************
					// * Anagrafica *
					// *****************
					FornitoriDb for1 = new FornitoriDb();
					TotContiDb tot = new TotContiDb();
					if (!FornitoriDb.Search(ref cmd, pno_old.pno_cli_for, ref for1, false, false))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					// **********************
					// * Crea/Aggiorna Mastro *
					// **********************
					if (!TotContiDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_mas_for, FornitoriDb.GetConto(for1), pno_old.pno_cli_for, pno_old.pno_sez, pno_old.pno_data.Year,
						ref tot, false))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					// Unlike the client block, the supplier block changes no invoice or
					// credit-note counters, neither in the reversal nor in the posting.
					tot.tco_impo_ann -= pno_old.pno_tot_imp;
					tot.tco_imposta_ann -= pno_old.pno_tot_iva;
					// Suppliers keep pno_tot_non_82 in tco_non_imp_ann instead of adding it to the
					// exempt total. This mirrors the supplier posting further down.
					tot.tco_esente_ann -= pno_old.pno_tot_esente + pno_old.pno_tot_non_imp;
					tot.tco_non_imp_ann -= pno_old.pno_tot_non_82;
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref tot, "admin.totconti", "WHERE tco_mas = ? AND tco_con = ? AND tco_sot = ? AND tco_sez = ? AND tco_anno = ?");
					cmd.Parameters.Add("@mas", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_mas_for;
					cmd.Parameters.Add("@con", OdbcType.Int).Value = FornitoriDb.GetConto(for1);
					cmd.Parameters.Add("@sot", OdbcType.Int).Value = pno_old.pno_cli_for;
					cmd.Parameters.Add("@sez", OdbcType.Int).Value = pno_old.pno_sez;
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = pno_old.pno_data.Year;
					cmd.ExecuteNonQuery();
				}
				// *********************
				// * Aggiorna registro iva out *
				// *********************
				if (pno_old.pno_hideiva == 0 && pno_old.pno_sosp_iva == 0)
				{
					// This picks the month bucket for the VAT totals. n is the month minus one, so
					// January is 0 and December is 11. "P" books the entry in the previous month,
					// and January with "P" wraps round to 11. For example, a March date with "P"
					// gives n = 1. The _12 fields are the yearly total and _00 to _11 are the
					// months.
					int n = pno_old.pno_data.Month - 1;
					if (String.Compare(pno_old.pno_mese_iva, "P", StringComparison.CurrentCulture) == 0)
						n--;
					if (n < 0)
						n = 11;
					// The stored entry's flags decide whether its VAT amounts are taken out, and
					// the posting further down uses the new entry's flags. If either flag is
					// non-zero, the VAT totals for that version are skipped.
					for (int i = 0; i < 7; i++)
					{
						int iva = 0;
						// The slot variables do not follow the field order. importo12 holds the
						// non-deductible VAT, importo10 the ventilated VAT and importo11 the
						// split-payment VAT. Keep this mapping the same in the posting loop.
						double importo = 0, importo1 = 0, importo2 = 0, importo3 = 0, importo4 = 0, importo5 = 0, importo6 = 0, importo7 = 0,
								importo8 = 0, importo9 = 0, importo10 = 0, importo11 = 0, importo12 = 0;
						switch (i)
						{
							case 1:
								iva = pno_old.pno_iva_1;
								importo = pno_old.pno_impo_beni_rivendita_1; importo1 = pno_old.pno_impo_altri_acquisti_1; importo2 = pno_old.pno_impo_ricavi_fatture_1; importo3 = pno_old.pno_impo_corrispettivi_1; importo4 = pno_old.pno_impo_indetraibile_1; importo5 = pno_old.pno_impo_ventilato_1;
								importo6 = pno_old.pno_iva_beni_rivendita_1; importo7 = pno_old.pno_iva_altri_acquisti_1; importo8 = pno_old.pno_iva_ricavi_fatture_1; importo9 = pno_old.pno_iva_corrispettivi_1; importo12 = pno_old.pno_iva_indetraibile_1; importo10 = pno_old.pno_iva_ventilato_1; importo11 = pno_old.pno_iva_split_payment_1;
								break;
							case 2:
								iva = pno_old.pno_iva_2;
								importo = pno_old.pno_impo_beni_rivendita_2; importo1 = pno_old.pno_impo_altri_acquisti_2; importo2 = pno_old.pno_impo_ricavi_fatture_2; importo3 = pno_old.pno_impo_corrispettivi_2; importo4 = pno_old.pno_impo_indetraibile_2; importo5 = pno_old.pno_impo_ventilato_2;
								importo6 = pno_old.pno_iva_beni_rivendita_2; importo7 = pno_old.pno_iva_altri_acquisti_2; importo8 = pno_old.pno_iva_ricavi_fatture_2; importo9 = pno_old.pno_iva_corrispettivi_2; importo12 = pno_old.pno_iva_indetraibile_2; importo10 = pno_old.pno_iva_ventilato_2; importo11 = pno_old.pno_iva_split_payment_2;
								break;
							case 3:
								iva = pno_old.pno_iva_3;
								importo = pno_old.pno_impo_beni_rivendita_3; importo1 = pno_old.pno_impo_altri_acquisti_3; importo2 = pno_old.pno_impo_ricavi_fatture_3; importo3 = pno_old.pno_impo_corrispettivi_3; importo4 = pno_old.pno_impo_indetraibile_3; importo5 = pno_old.pno_impo_ventilato_3;
								importo6 = pno_old.pno_iva_beni_rivendita_3; importo7 = pno_old.pno_iva_altri_acquisti_3; importo8 = pno_old.pno_iva_ricavi_fatture_3; importo9 = pno_old.pno_iva_corrispettivi_3; importo12 = pno_old.pno_iva_indetraibile_3; importo10 = pno_old.pno_iva_ventilato_3; importo11 = pno_old.pno_iva_split_payment_3;
								break;
							case 4:
								iva = pno_old.pno_iva_4;
								importo = pno_old.pno_impo_beni_rivendita_4; importo1 = pno_old.pno_impo_altri_acquisti_4; importo2 = pno_old.pno_impo_ricavi_fatture_4; importo3 = pno_old.pno_impo_corrispettivi_4; importo4 = pno_old.pno_impo_indetraibile_4; importo5 = pno_old.pno_impo_ventilato_4;
								importo6 = pno_old.pno_iva_beni_rivendita_4; importo7 = pno_old.pno_iva_altri_acquisti_4; importo8 = pno_old.pno_iva_ricavi_fatture_4; importo9 = pno_old.pno_iva_corrispettivi_4; importo12 = pno_old.pno_iva_indetraibile_4; importo10 = pno_old.pno_iva_ventilato_4; importo11 = pno_old.pno_iva_split_payment_4;
								break;
							case 5:
								iva = pno_old.pno_iva_5;
								importo = pno_old.pno_impo_beni_rivendita_5; importo1 = pno_old.pno_impo_altri_acquisti_5; importo2 = pno_old.pno_impo_ricavi_fatture_5; importo3 = pno_old.pno_impo_corrispettivi_5; importo4 = pno_old.pno_impo_indetraibile_5; importo5 = pno_old.pno_impo_ventilato_5;
								importo6 = pno_old.pno_iva_beni_rivendita_5; importo7 = pno_old.pno_iva_altri_acquisti_5; importo8 = pno_old.pno_iva_ricavi_fatture_5; importo9 = pno_old.pno_iva_corrispettivi_5; importo12 = pno_old.pno_iva_indetraibile_5; importo10 = pno_old.pno_iva_ventilato_5; importo11 = pno_old.pno_iva_split_payment_5;
								break;
							case 6:
								iva = pno_old.pno_iva_6;
								importo = pno_old.pno_impo_beni_rivendita_6; importo1 = pno_old.pno_impo_altri_acquisti_6; importo2 = pno_old.pno_impo_ricavi_fatture_6; importo3 = pno_old.pno_impo_corrispettivi_6; importo4 = pno_old.pno_impo_indetraibile_6; importo5 = pno_old.pno_impo_ventilato_6;
								importo6 = pno_old.pno_iva_beni_rivendita_6; importo7 = pno_old.pno_iva_altri_acquisti_6; importo8 = pno_old.pno_iva_ricavi_fatture_6; importo9 = pno_old.pno_iva_corrispettivi_6; importo12 = pno_old.pno_iva_indetraibile_6; importo10 = pno_old.pno_iva_ventilato_6; importo11 = pno_old.pno_iva_split_payment_6;
								break;
							default:
								iva = pno_old.pno_iva_0;
								importo = pno_old.pno_impo_beni_rivendita_0; importo1 = pno_old.pno_impo_altri_acquisti_0; importo2 = pno_old.pno_impo_ricavi_fatture_0; importo3 = pno_old.pno_impo_corrispettivi_0; importo4 = pno_old.pno_impo_indetraibile_0; importo5 = pno_old.pno_impo_ventilato_0;
								importo6 = pno_old.pno_iva_beni_rivendita_0; importo7 = pno_old.pno_iva_altri_acquisti_0; importo8 = pno_old.pno_iva_ricavi_fatture_0; importo9 = pno_old.pno_iva_corrispettivi_0; importo12 = pno_old.pno_iva_indetraibile_0; importo10 = pno_old.pno_iva_ventilato_0; importo11 = pno_old.pno_iva_split_payment_0;
								break;
						}
						// A slot with code 0 is skipped even when its amount fields are non-zero.
						if (iva != 0)
						{
							TotIvaDb tiv = new TotIvaDb();
							// The record was created above if it was missing, so a failed lookup
							// here throws NotFoundErr.
							if (!TotIvaDb.Search(ref cmd, iva, pno_old.pno_sez, AnnoCompetenza(pno_old.pno_data, pno_old.pno_mese_iva), ref tiv, false))
								throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
							// ************
							// * Annuale *
							// ************
							tiv.tiv_impo_beni_rivendita_12 -= importo;
							// Every amount is taken out of the yearly _12 field and out of one
							// month field chosen by n in the switch below.
							tiv.tiv_impo_altri_acquisti_12 -= importo1;
							tiv.tiv_impo_ricavi_fatture_12 -= importo2;
							tiv.tiv_impo_corrispettivi_12 -= importo3;
							tiv.tiv_impo_indetraibile_12 -= importo4;
							tiv.tiv_impo_ventilato_12 -= importo5;
							tiv.tiv_iva_beni_rivendita_12 -= importo6;
							tiv.tiv_iva_altri_acquisti_12 -= importo7;
							tiv.tiv_iva_ricavi_fatture_12 -= importo8;
							tiv.tiv_iva_corrispettivi_12 -= importo9;
							tiv.tiv_iva_indetraibile_12 -= importo12;
							tiv.tiv_iva_ventilato_12 -= importo10;
							tiv.tiv_iva_split_payment_12 -= importo11;
							// **********
							// * Mese *
							// **********
							switch (n)
							{
								// n selects the month field, from n 1 for _01 up to n 11 for _11.
								// For example, a March date with mode C gives n 2 and changes the
								// _02 fields.
								case 1:
									tiv.tiv_impo_beni_rivendita_01 -= importo;
									tiv.tiv_impo_altri_acquisti_01 -= importo1;
									tiv.tiv_impo_ricavi_fatture_01 -= importo2;
									tiv.tiv_impo_corrispettivi_01 -= importo3;
									tiv.tiv_impo_indetraibile_01 -= importo4;
									tiv.tiv_impo_ventilato_01 -= importo5;
									tiv.tiv_iva_beni_rivendita_01 -= importo6;
									tiv.tiv_iva_altri_acquisti_01 -= importo7;
									tiv.tiv_iva_ricavi_fatture_01 -= importo8;
									tiv.tiv_iva_corrispettivi_01 -= importo9;
									tiv.tiv_iva_indetraibile_01 -= importo12;
									tiv.tiv_iva_ventilato_01 -= importo10;
									tiv.tiv_iva_split_payment_01 -= importo11;
									break;
								case 2:
									tiv.tiv_impo_beni_rivendita_02 -= importo;
									tiv.tiv_impo_altri_acquisti_02 -= importo1;
									tiv.tiv_impo_ricavi_fatture_02 -= importo2;
									tiv.tiv_impo_corrispettivi_02 -= importo3;
									tiv.tiv_impo_indetraibile_02 -= importo4;
									tiv.tiv_impo_ventilato_02 -= importo5;
									tiv.tiv_iva_beni_rivendita_02 -= importo6;
									tiv.tiv_iva_altri_acquisti_02 -= importo7;
									tiv.tiv_iva_ricavi_fatture_02 -= importo8;
									tiv.tiv_iva_corrispettivi_02 -= importo9;
									tiv.tiv_iva_indetraibile_02 -= importo12;
									tiv.tiv_iva_ventilato_02 -= importo10;
									tiv.tiv_iva_split_payment_02 -= importo11;
									break;
								case 3:
									tiv.tiv_impo_beni_rivendita_03 -= importo;
									tiv.tiv_impo_altri_acquisti_03 -= importo1;
									tiv.tiv_impo_ricavi_fatture_03 -= importo2;
									tiv.tiv_impo_corrispettivi_03 -= importo3;
									tiv.tiv_impo_indetraibile_03 -= importo4;
									tiv.tiv_impo_ventilato_03 -= importo5;
									tiv.tiv_iva_beni_rivendita_03 -= importo6;
									tiv.tiv_iva_altri_acquisti_03 -= importo7;
									tiv.tiv_iva_ricavi_fatture_03 -= importo8;
									tiv.tiv_iva_corrispettivi_03 -= importo9;
									tiv.tiv_iva_indetraibile_03 -= importo12;
									tiv.tiv_iva_ventilato_03 -= importo10;
									tiv.tiv_iva_split_payment_03 -= importo11;
									break;
								case 4:
									tiv.tiv_impo_beni_rivendita_04 -= importo;
									tiv.tiv_impo_altri_acquisti_04 -= importo1;
									tiv.tiv_impo_ricavi_fatture_04 -= importo2;
									tiv.tiv_impo_corrispettivi_04 -= importo3;
									tiv.tiv_impo_indetraibile_04 -= importo4;
									tiv.tiv_impo_ventilato_04 -= importo5;
									tiv.tiv_iva_beni_rivendita_04 -= importo6;
									tiv.tiv_iva_altri_acquisti_04 -= importo7;
									tiv.tiv_iva_ricavi_fatture_04 -= importo8;
									tiv.tiv_iva_corrispettivi_04 -= importo9;
									tiv.tiv_iva_indetraibile_04 -= importo12;
									tiv.tiv_iva_ventilato_04 -= importo10;
									tiv.tiv_iva_split_payment_04 -= importo11;
									break;
								case 5:
									tiv.tiv_impo_beni_rivendita_05 -= importo;
									tiv.tiv_impo_altri_acquisti_05 -= importo1;
									tiv.tiv_impo_ricavi_fatture_05 -= importo2;
									tiv.tiv_impo_corrispettivi_05 -= importo3;
									tiv.tiv_impo_indetraibile_05 -= importo4;
									tiv.tiv_impo_ventilato_05 -= importo5;
									tiv.tiv_iva_beni_rivendita_05 -= importo6;
									tiv.tiv_iva_altri_acquisti_05 -= importo7;
									tiv.tiv_iva_ricavi_fatture_05 -= importo8;
									tiv.tiv_iva_corrispettivi_05 -= importo9;
									tiv.tiv_iva_indetraibile_05 -= importo12;
									tiv.tiv_iva_ventilato_05 -= importo10;
									tiv.tiv_iva_split_payment_05 -= importo11;
									break;
								case 6:
									tiv.tiv_impo_beni_rivendita_06 -= importo;
									tiv.tiv_impo_altri_acquisti_06 -= importo1;
									tiv.tiv_impo_ricavi_fatture_06 -= importo2;
									tiv.tiv_impo_corrispettivi_06 -= importo3;
									tiv.tiv_impo_indetraibile_06 -= importo4;
									tiv.tiv_impo_ventilato_06 -= importo5;
									tiv.tiv_iva_beni_rivendita_06 -= importo6;
									tiv.tiv_iva_altri_acquisti_06 -= importo7;
									tiv.tiv_iva_ricavi_fatture_06 -= importo8;
									tiv.tiv_iva_corrispettivi_06 -= importo9;
									tiv.tiv_iva_indetraibile_06 -= importo12;
									tiv.tiv_iva_ventilato_06 -= importo10;
									tiv.tiv_iva_split_payment_06 -= importo11;
									break;
								case 7:
									tiv.tiv_impo_beni_rivendita_07 -= importo;
									tiv.tiv_impo_altri_acquisti_07 -= importo1;
									tiv.tiv_impo_ricavi_fatture_07 -= importo2;
									tiv.tiv_impo_corrispettivi_07 -= importo3;
									tiv.tiv_impo_indetraibile_07 -= importo4;
									tiv.tiv_impo_ventilato_07 -= importo5;
									tiv.tiv_iva_beni_rivendita_07 -= importo6;
									tiv.tiv_iva_altri_acquisti_07 -= importo7;
									tiv.tiv_iva_ricavi_fatture_07 -= importo8;
									tiv.tiv_iva_corrispettivi_07 -= importo9;
									tiv.tiv_iva_indetraibile_07 -= importo12;
									tiv.tiv_iva_ventilato_07 -= importo10;
									tiv.tiv_iva_split_payment_07 -= importo11;
									break;
								case 8:
									tiv.tiv_impo_beni_rivendita_08 -= importo;
									tiv.tiv_impo_altri_acquisti_08 -= importo1;
									tiv.tiv_impo_ricavi_fatture_08 -= importo2;
									tiv.tiv_impo_corrispettivi_08 -= importo3;
									tiv.tiv_impo_indetraibile_08 -= importo4;
									tiv.tiv_impo_ventilato_08 -= importo5;
									tiv.tiv_iva_beni_rivendita_08 -= importo6;
									tiv.tiv_iva_altri_acquisti_08 -= importo7;
									tiv.tiv_iva_ricavi_fatture_08 -= importo8;
									tiv.tiv_iva_corrispettivi_08 -= importo9;
									tiv.tiv_iva_indetraibile_08 -= importo12;
									tiv.tiv_iva_ventilato_08 -= importo10;
									tiv.tiv_iva_split_payment_08 -= importo11;
									break;
								case 9:
									tiv.tiv_impo_beni_rivendita_09 -= importo;
									tiv.tiv_impo_altri_acquisti_09 -= importo1;
									tiv.tiv_impo_ricavi_fatture_09 -= importo2;
									tiv.tiv_impo_corrispettivi_09 -= importo3;
									tiv.tiv_impo_indetraibile_09 -= importo4;
									tiv.tiv_impo_ventilato_09 -= importo5;
									tiv.tiv_iva_beni_rivendita_09 -= importo6;
									tiv.tiv_iva_altri_acquisti_09 -= importo7;
									tiv.tiv_iva_ricavi_fatture_09 -= importo8;
									tiv.tiv_iva_corrispettivi_09 -= importo9;
									tiv.tiv_iva_indetraibile_09 -= importo12;
									tiv.tiv_iva_ventilato_09 -= importo10;
									tiv.tiv_iva_split_payment_09 -= importo11;
									break;
								case 10:
									tiv.tiv_impo_beni_rivendita_10 -= importo;
									tiv.tiv_impo_altri_acquisti_10 -= importo1;
									tiv.tiv_impo_ricavi_fatture_10 -= importo2;
									tiv.tiv_impo_corrispettivi_10 -= importo3;
									tiv.tiv_impo_indetraibile_10 -= importo4;
									tiv.tiv_impo_ventilato_10 -= importo5;
									tiv.tiv_iva_beni_rivendita_10 -= importo6;
									tiv.tiv_iva_altri_acquisti_10 -= importo7;
									tiv.tiv_iva_ricavi_fatture_10 -= importo8;
									tiv.tiv_iva_corrispettivi_10 -= importo9;
									tiv.tiv_iva_indetraibile_10 -= importo12;
									tiv.tiv_iva_ventilato_10 -= importo10;
									tiv.tiv_iva_split_payment_10 -= importo11;
									break;
								case 11:
									tiv.tiv_impo_beni_rivendita_11 -= importo;
									tiv.tiv_impo_altri_acquisti_11 -= importo1;
									tiv.tiv_impo_ricavi_fatture_11 -= importo2;
									tiv.tiv_impo_corrispettivi_11 -= importo3;
									tiv.tiv_impo_indetraibile_11 -= importo4;
									tiv.tiv_impo_ventilato_11 -= importo5;
									tiv.tiv_iva_beni_rivendita_11 -= importo6;
									tiv.tiv_iva_altri_acquisti_11 -= importo7;
									tiv.tiv_iva_ricavi_fatture_11 -= importo8;
									tiv.tiv_iva_corrispettivi_11 -= importo9;
									tiv.tiv_iva_indetraibile_11 -= importo12;
									tiv.tiv_iva_ventilato_11 -= importo10;
									tiv.tiv_iva_split_payment_11 -= importo11;
									break;
								// n is kept between 0 and 11 above, so only n 0 reaches this
								// branch and changes the _00 fields.
								default:
									tiv.tiv_impo_beni_rivendita_00 -= importo;
									tiv.tiv_impo_altri_acquisti_00 -= importo1;
									tiv.tiv_impo_ricavi_fatture_00 -= importo2;
									tiv.tiv_impo_corrispettivi_00 -= importo3;
									tiv.tiv_impo_indetraibile_00 -= importo4;
									tiv.tiv_impo_ventilato_00 -= importo5;
									tiv.tiv_iva_beni_rivendita_00 -= importo6;
									tiv.tiv_iva_altri_acquisti_00 -= importo7;
									tiv.tiv_iva_ricavi_fatture_00 -= importo8;
									tiv.tiv_iva_corrispettivi_00 -= importo9;
									tiv.tiv_iva_indetraibile_00 -= importo12;
									tiv.tiv_iva_ventilato_00 -= importo10;
									tiv.tiv_iva_split_payment_00 -= importo11;
									break;
							}
							// This refuses to write a VAT totals record whose year or code is
							// still zero.
							if (tiv.tiv_anno == 0)
								throw new RsaException(RsaException.NullValueMsg, RsaException.NullValueErr);
							if (tiv.tiv_codice == 0)
								throw new RsaException(RsaException.NullValueMsg, RsaException.NullValueErr);
							// The WHERE values come from tiv itself, so the record is written back
							// under the key it was read with.
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref tiv, "admin.totiva2", "WHERE tiv_codice = ? AND tiv_sez = ? AND tiv_anno = ?");
							cmd.Parameters.Add("@codice", OdbcType.Int).Value = tiv.tiv_codice;
							cmd.Parameters.Add("@sez", OdbcType.Int).Value = tiv.tiv_sez;
							cmd.Parameters.Add("@anno", OdbcType.Int).Value = tiv.tiv_anno;
							cmd.ExecuteNonQuery();
						}
					}
				}
				// Stored rows were filtered when they were inserted, so this loop applies no
				// amount filter and reverses every old row.
				foreach (PNotaRowDb row in list_old)
				{
					// The row type is upper-cased so that "d" and "a" are matched too. A row whose
					// type is neither D nor A changes no amounts, but the balance is still
					// written.
					row.row_tipo = row.row_tipo.ToUpper();
					TotContiDb tot = new TotContiDb();
					// msg2 starts as an update and becomes an insert when the level record is
					// missing.
					DbMessage msg2 = DbMessage.DB_UPDATE;
					// The record is zeroed before the search, so a totals record that is not found
					// gets created starting from zero.
					DbUtils.Initialize(ref tot);
					// The master-level record of the row is searched under the old section and the
					// calendar year of the old date.
					if (!TotContiDb.Search(ref cmd, row.row_mas, 0, 0, pno_old.pno_sez, pno_old.pno_data.Year, ref tot, false))
					{
						// A missing record is inserted rather than refused. For example, a debit
						// row of 50 with no master record leaves tco_dare_per and tco_dare_ann at
						// -50 and both balances at -50.
						msg2 = DbMessage.DB_INSERT;
						tot.tco_mas = row.row_mas;
						tot.tco_con = 0;
						tot.tco_sot = 0;
						tot.tco_sez = pno_old.pno_sez;
						tot.tco_anno = pno_old.pno_data.Year;
					}
					// Only D and A change amounts. A stored type of "a" was upper-cased above, so
					// it reduces the credit fields.
					if (String.Compare(row.row_tipo, "D", StringComparison.CurrentCulture) == 0)
					{
						tot.tco_dare_per -= row.row_importo;
						tot.tco_dare_ann -= row.row_importo;
					}
					else if (String.Compare(row.row_tipo, "A", StringComparison.CurrentCulture) == 0)
					{
						tot.tco_avere_per -= row.row_importo;
						tot.tco_avere_ann -= row.row_importo;
					}
					// The balance is always recalculated as debit minus credit. For example, debit
					// 100 and credit 40 give 60.
					tot.tco_saldo_per = tot.tco_dare_per - tot.tco_avere_per;
					tot.tco_saldo_ann = tot.tco_dare_ann - tot.tco_avere_ann;
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg2, ref tot, "admin.totconti", "WHERE tco_mas = ? AND tco_con = ? AND tco_sot = ? AND tco_sez = ? AND tco_anno = ?");
					cmd.Parameters.Add("@mas", OdbcType.Int).Value = row.row_mas;
					cmd.Parameters.Add("@con", OdbcType.Int).Value = 0;
					cmd.Parameters.Add("@sot", OdbcType.Int).Value = 0;
					cmd.Parameters.Add("@sez", OdbcType.Int).Value = pno_old.pno_sez;
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = pno_old.pno_data.Year;
					cmd.ExecuteNonQuery();
					// On the reversal, the account and subaccount levels are skipped when they are
					// zero. On posting, all three levels are always written for the rows that pass
					// the filter.
					if (row.row_con != 0)
					{
						// tot is reused, so msg2 and the record are reset before each level.
						// Without the reset, the account level would start from the master's
						// amounts.
						msg2 = DbMessage.DB_UPDATE;
						DbUtils.Initialize(ref tot);
						if (!TotContiDb.Search(ref cmd, row.row_mas, row.row_con, 0, pno_old.pno_sez, pno_old.pno_data.Year, ref tot, false))
						{
							msg2 = DbMessage.DB_INSERT;
							tot.tco_mas = row.row_mas;
							tot.tco_con = row.row_con;
							tot.tco_sot = 0;
							tot.tco_sez = pno_old.pno_sez;
							tot.tco_anno = pno_old.pno_data.Year;
						}
						if (String.Compare(row.row_tipo, "D", StringComparison.CurrentCulture) == 0)
						{
							tot.tco_dare_per -= row.row_importo;
							tot.tco_dare_ann -= row.row_importo;
						}
						else if (String.Compare(row.row_tipo, "A", StringComparison.CurrentCulture) == 0)
						{
							tot.tco_avere_per -= row.row_importo;
							tot.tco_avere_ann -= row.row_importo;
						}
						tot.tco_saldo_per = tot.tco_dare_per - tot.tco_avere_per;
						tot.tco_saldo_ann = tot.tco_dare_ann - tot.tco_avere_ann;
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg2, ref tot, "admin.totconti", "WHERE tco_mas = ? AND tco_con = ? AND tco_sot = ? AND tco_sez = ? AND tco_anno = ?");
						cmd.Parameters.Add("@mas", OdbcType.Int).Value = row.row_mas;
						cmd.Parameters.Add("@con", OdbcType.Int).Value = row.row_con;
						cmd.Parameters.Add("@sot", OdbcType.Int).Value = 0;
						cmd.Parameters.Add("@sez", OdbcType.Int).Value = pno_old.pno_sez;
						cmd.Parameters.Add("@anno", OdbcType.Int).Value = pno_old.pno_data.Year;
						cmd.ExecuteNonQuery();
					}
					// The subaccount level runs whenever row_sot is set, even if row_con is 0.
					if (row.row_sot != 0)
					{
						msg2 = DbMessage.DB_UPDATE;
						DbUtils.Initialize(ref tot);
						if (!TotContiDb.Search(ref cmd, row.row_mas, row.row_con, row.row_sot, pno_old.pno_sez, pno_old.pno_data.Year, ref tot, false))
						{
							msg2 = DbMessage.DB_INSERT;
							tot.tco_mas = row.row_mas;
							tot.tco_con = row.row_con;
							tot.tco_sot = row.row_sot;
							tot.tco_sez = pno_old.pno_sez;
							tot.tco_anno = pno_old.pno_data.Year;
						}
						if (String.Compare(row.row_tipo, "D", StringComparison.CurrentCulture) == 0)
						{
							tot.tco_dare_per -= row.row_importo;
							tot.tco_dare_ann -= row.row_importo;
						}
						else if (String.Compare(row.row_tipo, "A", StringComparison.CurrentCulture) == 0)
						{
							tot.tco_avere_per -= row.row_importo;
							tot.tco_avere_ann -= row.row_importo;
						}
						tot.tco_saldo_per = tot.tco_dare_per - tot.tco_avere_per;
						tot.tco_saldo_ann = tot.tco_dare_ann - tot.tco_avere_ann;
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg2, ref tot, "admin.totconti", "WHERE tco_mas = ? AND tco_con = ? AND tco_sot = ? AND tco_sez = ? AND tco_anno = ?");
						cmd.Parameters.Add("@mas", OdbcType.Int).Value = row.row_mas;
						cmd.Parameters.Add("@con", OdbcType.Int).Value = row.row_con;
						cmd.Parameters.Add("@sot", OdbcType.Int).Value = row.row_sot;
						cmd.Parameters.Add("@sez", OdbcType.Int).Value = pno_old.pno_sez;
						cmd.Parameters.Add("@anno", OdbcType.Int).Value = pno_old.pno_data.Year;
						cmd.ExecuteNonQuery();
					}
				}
				// ****************************
				// * Cancella dati iva di riferimento *
				// ****************************
				cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.pnotaiv1 WHERE piv_codice = ?");
				// Only pnotaiv1, pnotacco and pnotaro2 are emptied here, because these are the
				// tables the update rewrites. pnotaall, pnotacoi, pnotacor and pnotaim1 are kept
				// on update and removed only by the delete case.
				cmd.Parameters.Clear();
				cmd.Parameters.Add("codice", OdbcType.Int).Value = pno_old.pno_codice;
				cmd.ExecuteNonQuery();
				// *****************************
				// * Cancella movimenti centri *
				// *****************************
				cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.pnotacco WHERE pco_codice = ?");
				cmd.Parameters.Clear();
				cmd.Parameters.Add("codice", OdbcType.Int).Value = pno_old.pno_codice;
				cmd.ExecuteNonQuery();
				// *******************************
				// * Cancella movimenti contabili *
				// *******************************
				cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.pnotaro2 WHERE row_codice = ?");
				cmd.Parameters.Clear();
				cmd.Parameters.Add("codice", OdbcType.Int).Value = pno_old.pno_codice;
				cmd.ExecuteNonQuery();
			}
			// ***********************
			// * Aggiorna saldi contabili *
			// ***********************
			if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_RICREA)
			{
				// Posting reads only the new header. For example, a new client entry with a tax
				// total of 22 raises tco_imposta_ann by 22 on the client record under the new
				// section and year.
				if (pno.pno_rel == 0 && pno.pno_cli_for != 0)
				{
					// *****************
					// * Anagrafica *
					// *****************
					ClientiDb cli = new ClientiDb();
					// As in the reversal, the counterparty is read again to get its account for
					// the totals key.
					TotContiDb tot = new TotContiDb();
					if (!ClientiDb.Search(ref cmd, pno.pno_cli_for, ref cli, false, false))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					// **********************
					// * Crea/Aggiorna Mastro *
					// **********************
					if (!TotContiDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_mas_cli, ClientiDb.GetConto(cli), pno.pno_cli_for, pno.pno_sez, pno.pno_data.Year,
						ref tot, false))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					tot.tco_impo_ann += pno.pno_tot_imp;
					tot.tco_imposta_ann += pno.pno_tot_iva;
					// Must mirror the client reversal: the exempt, non-taxable and non_82 amounts
					// all go into one exempt total.
					tot.tco_esente_ann += pno.pno_tot_esente + pno.pno_tot_non_imp + pno.pno_tot_non_82;
					// Same sign rule as the reversal: a negative total counts as a credit note, a
					// positive one as an invoice, and zero changes neither.
					if (pno.pno_tot_doc < 0)
						tot.tco_note_ann++;
					if (pno.pno_tot_doc > 0)
						tot.tco_fat_ann++;
					// The key order is the same as in the reversal: master, account, subaccount,
					// section and year.
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref tot, "admin.totconti", "WHERE tco_mas = ? AND tco_con = ? AND tco_sot = ? AND tco_sez = ? AND tco_anno = ?");
					cmd.Parameters.Add("@mas", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_mas_cli;
					cmd.Parameters.Add("@con", OdbcType.Int).Value = ClientiDb.GetConto(cli);
					cmd.Parameters.Add("@sot", OdbcType.Int).Value = pno.pno_cli_for;
					cmd.Parameters.Add("@sez", OdbcType.Int).Value = pno.pno_sez;
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = pno.pno_data.Year;
					cmd.ExecuteNonQuery();
				}
				if (pno.pno_rel == 1 && pno.pno_cli_for != 0)
				{
					// *****************
					// * Anagrafica *
					// *****************
					FornitoriDb for1 = new FornitoriDb();
					TotContiDb tot = new TotContiDb();
					// Posting throws NotFoundErr for a missing supplier. The input checks above
					// already throw FornitoriErr for the same case, and they run first.
					if (!FornitoriDb.Search(ref cmd, pno.pno_cli_for, ref for1, false, false))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					// **********************
					// * Crea/Aggiorna Mastro *
					// **********************
					if (!TotContiDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_mas_for, FornitoriDb.GetConto(for1), pno.pno_cli_for, pno.pno_sez, pno.pno_data.Year,
						ref tot, false))
						throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
					// Supplier posting uses the same split of exempt and non-taxable amounts as
					// the supplier reversal.
					tot.tco_impo_ann += pno.pno_tot_imp;
					tot.tco_imposta_ann += pno.pno_tot_iva;
					// Must mirror the supplier reversal: non_82 has its own total, separate from
					// the exempt total.
					tot.tco_esente_ann += pno.pno_tot_esente + pno.pno_tot_non_imp;
					tot.tco_non_imp_ann += pno.pno_tot_non_82;
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref tot, "admin.totconti", "WHERE tco_mas = ? AND tco_con = ? AND tco_sot = ? AND tco_sez = ? AND tco_anno = ?");
					cmd.Parameters.Add("@mas", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_mas_for;
					cmd.Parameters.Add("@con", OdbcType.Int).Value = FornitoriDb.GetConto(for1);
					cmd.Parameters.Add("@sot", OdbcType.Int).Value = pno.pno_cli_for;
					cmd.Parameters.Add("@sez", OdbcType.Int).Value = pno.pno_sez;
					cmd.Parameters.Add("@anno", OdbcType.Int).Value = pno.pno_data.Year;
					cmd.ExecuteNonQuery();
				}
				// *********************
				// * Aggiorna registro iva out *
				// *********************
				pno.pno_mese_iva = pno.pno_mese_iva.ToUpper();
				// If either flag is set on the new entry, no VAT totals are posted, and in the
				// insert and update cases no VAT lines are stored either.
				if (pno.pno_hideiva == 0 && pno.pno_sosp_iva == 0)
				{
					// This uses the same month-bucket rule as the reversal of the old entry: n is
					// the month minus one, "P" moves back one month, and January with "P" wraps
					// round to 11. Both places must use the same rule, or old amounts are taken
					// out of a different bucket from the one new amounts go into.
					int n = pno.pno_data.Month - 1;
					if (String.Compare(pno.pno_mese_iva, "P", StringComparison.CurrentCulture) == 0)
						n--;
					if (n < 0)
						n = 11;
					// This is the same seven-slot loop as the reversal, reading the new entry's
					// slots.
					for (int i = 0; i < 7; i++)
					{
						int iva = 0;
						// This uses the same slot-to-variable mapping as the reversal: importo12
						// is non-deductible VAT, importo10 is ventilated VAT and importo11 is
						// split-payment VAT.
						double importo = 0, importo1 = 0, importo2 = 0, importo3 = 0, importo4 = 0, importo5 = 0, importo6 = 0, importo7 = 0,
								importo8 = 0, importo9 = 0, importo10 = 0, importo11 = 0, importo12 = 0;
						switch (i)
						{
							case 1:
								iva = pno.pno_iva_1;
								importo = pno.pno_impo_beni_rivendita_1; importo1 = pno.pno_impo_altri_acquisti_1; importo2 = pno.pno_impo_ricavi_fatture_1; importo3 = pno.pno_impo_corrispettivi_1; importo4 = pno.pno_impo_indetraibile_1; importo5 = pno.pno_impo_ventilato_1;
								importo6 = pno.pno_iva_beni_rivendita_1; importo7 = pno.pno_iva_altri_acquisti_1; importo8 = pno.pno_iva_ricavi_fatture_1; importo9 = pno.pno_iva_corrispettivi_1; importo12 = pno.pno_iva_indetraibile_1; importo10 = pno.pno_iva_ventilato_1; importo11 = pno.pno_iva_split_payment_1;
								break;
							case 2:
								iva = pno.pno_iva_2;
								importo = pno.pno_impo_beni_rivendita_2; importo1 = pno.pno_impo_altri_acquisti_2; importo2 = pno.pno_impo_ricavi_fatture_2; importo3 = pno.pno_impo_corrispettivi_2; importo4 = pno.pno_impo_indetraibile_2; importo5 = pno.pno_impo_ventilato_2;
								importo6 = pno.pno_iva_beni_rivendita_2; importo7 = pno.pno_iva_altri_acquisti_2; importo8 = pno.pno_iva_ricavi_fatture_2; importo9 = pno.pno_iva_corrispettivi_2; importo12 = pno.pno_iva_indetraibile_2; importo10 = pno.pno_iva_ventilato_2; importo11 = pno.pno_iva_split_payment_2;
								break;
							case 3:
								iva = pno.pno_iva_3;
								importo = pno.pno_impo_beni_rivendita_3; importo1 = pno.pno_impo_altri_acquisti_3; importo2 = pno.pno_impo_ricavi_fatture_3; importo3 = pno.pno_impo_corrispettivi_3; importo4 = pno.pno_impo_indetraibile_3; importo5 = pno.pno_impo_ventilato_3;
								importo6 = pno.pno_iva_beni_rivendita_3; importo7 = pno.pno_iva_altri_acquisti_3; importo8 = pno.pno_iva_ricavi_fatture_3; importo9 = pno.pno_iva_corrispettivi_3; importo12 = pno.pno_iva_indetraibile_3; importo10 = pno.pno_iva_ventilato_3; importo11 = pno.pno_iva_split_payment_3;
								break;
							case 4:
								iva = pno.pno_iva_4;
								importo = pno.pno_impo_beni_rivendita_4; importo1 = pno.pno_impo_altri_acquisti_4; importo2 = pno.pno_impo_ricavi_fatture_4; importo3 = pno.pno_impo_corrispettivi_4; importo4 = pno.pno_impo_indetraibile_4; importo5 = pno.pno_impo_ventilato_4;
								importo6 = pno.pno_iva_beni_rivendita_4; importo7 = pno.pno_iva_altri_acquisti_4; importo8 = pno.pno_iva_ricavi_fatture_4; importo9 = pno.pno_iva_corrispettivi_4; importo12 = pno.pno_iva_indetraibile_4; importo10 = pno.pno_iva_ventilato_4; importo11 = pno.pno_iva_split_payment_4;
								break;
							case 5:
								iva = pno.pno_iva_5;
								importo = pno.pno_impo_beni_rivendita_5; importo1 = pno.pno_impo_altri_acquisti_5; importo2 = pno.pno_impo_ricavi_fatture_5; importo3 = pno.pno_impo_corrispettivi_5; importo4 = pno.pno_impo_indetraibile_5; importo5 = pno.pno_impo_ventilato_5;
								importo6 = pno.pno_iva_beni_rivendita_5; importo7 = pno.pno_iva_altri_acquisti_5; importo8 = pno.pno_iva_ricavi_fatture_5; importo9 = pno.pno_iva_corrispettivi_5; importo12 = pno.pno_iva_indetraibile_5; importo10 = pno.pno_iva_ventilato_5; importo11 = pno.pno_iva_split_payment_5;
								break;
							case 6:
								iva = pno.pno_iva_6;
								importo = pno.pno_impo_beni_rivendita_6; importo1 = pno.pno_impo_altri_acquisti_6; importo2 = pno.pno_impo_ricavi_fatture_6; importo3 = pno.pno_impo_corrispettivi_6; importo4 = pno.pno_impo_indetraibile_6; importo5 = pno.pno_impo_ventilato_6;
								importo6 = pno.pno_iva_beni_rivendita_6; importo7 = pno.pno_iva_altri_acquisti_6; importo8 = pno.pno_iva_ricavi_fatture_6; importo9 = pno.pno_iva_corrispettivi_6; importo12 = pno.pno_iva_indetraibile_6; importo10 = pno.pno_iva_ventilato_6; importo11 = pno.pno_iva_split_payment_6;
								break;
							default:
								iva = pno.pno_iva_0;
								importo = pno.pno_impo_beni_rivendita_0; importo1 = pno.pno_impo_altri_acquisti_0; importo2 = pno.pno_impo_ricavi_fatture_0; importo3 = pno.pno_impo_corrispettivi_0; importo4 = pno.pno_impo_indetraibile_0; importo5 = pno.pno_impo_ventilato_0;
								importo6 = pno.pno_iva_beni_rivendita_0; importo7 = pno.pno_iva_altri_acquisti_0; importo8 = pno.pno_iva_ricavi_fatture_0; importo9 = pno.pno_iva_corrispettivi_0; importo12 = pno.pno_iva_indetraibile_0; importo10 = pno.pno_iva_ventilato_0; importo11 = pno.pno_iva_split_payment_0;
								break;
						}
						// As in the reversal, only slots with a VAT code touch the totals.
						if (iva != 0)
						{
							TotIvaDb tiv = new TotIvaDb();
							// The record for this code, section and competence year was created
							// during the input checks if it was missing.
							if (!TotIvaDb.Search(ref cmd, iva, pno.pno_sez, AnnoCompetenza(pno.pno_data, pno.pno_mese_iva), ref tiv, false))
								throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
							// ************
							// * Annuale *
							// ************
							tiv.tiv_impo_beni_rivendita_12 += importo;
							// Every amount is added to the yearly _12 field and to one month field
							// chosen by n.
							tiv.tiv_impo_altri_acquisti_12 += importo1;
							tiv.tiv_impo_ricavi_fatture_12 += importo2;
							tiv.tiv_impo_corrispettivi_12 += importo3;
							tiv.tiv_impo_indetraibile_12 += importo4;
							tiv.tiv_impo_ventilato_12 += importo5;
							tiv.tiv_iva_beni_rivendita_12 += importo6;
							tiv.tiv_iva_altri_acquisti_12 += importo7;
							tiv.tiv_iva_ricavi_fatture_12 += importo8;
							tiv.tiv_iva_corrispettivi_12 += importo9;
							tiv.tiv_iva_indetraibile_12 += importo12;
							tiv.tiv_iva_ventilato_12 += importo10;
							tiv.tiv_iva_split_payment_12 += importo11;
							// **********
							// * Mese *
							// **********
							switch (n)
							{
								// For example, an April date with mode P gives n 2. The amounts go
								// into the _02 fields, the same fields the reversal takes them out
								// of when this version is later replaced.
								case 1:
									tiv.tiv_impo_beni_rivendita_01 += importo;
									tiv.tiv_impo_altri_acquisti_01 += importo1;
									tiv.tiv_impo_ricavi_fatture_01 += importo2;
									tiv.tiv_impo_corrispettivi_01 += importo3;
									tiv.tiv_impo_indetraibile_01 += importo4;
									tiv.tiv_impo_ventilato_01 += importo5;
									tiv.tiv_iva_beni_rivendita_01 += importo6;
									tiv.tiv_iva_altri_acquisti_01 += importo7;
									tiv.tiv_iva_ricavi_fatture_01 += importo8;
									tiv.tiv_iva_corrispettivi_01 += importo9;
									tiv.tiv_iva_indetraibile_01 += importo12;
									tiv.tiv_iva_ventilato_01 += importo10;
									tiv.tiv_iva_split_payment_01 += importo11;
									break;
								case 2:
									tiv.tiv_impo_beni_rivendita_02 += importo;
									tiv.tiv_impo_altri_acquisti_02 += importo1;
									tiv.tiv_impo_ricavi_fatture_02 += importo2;
									tiv.tiv_impo_corrispettivi_02 += importo3;
									tiv.tiv_impo_indetraibile_02 += importo4;
									tiv.tiv_impo_ventilato_02 += importo5;
									tiv.tiv_iva_beni_rivendita_02 += importo6;
									tiv.tiv_iva_altri_acquisti_02 += importo7;
									tiv.tiv_iva_ricavi_fatture_02 += importo8;
									tiv.tiv_iva_corrispettivi_02 += importo9;
									tiv.tiv_iva_indetraibile_02 += importo12;
									tiv.tiv_iva_ventilato_02 += importo10;
									tiv.tiv_iva_split_payment_02 += importo11;
									break;
								case 3:
									tiv.tiv_impo_beni_rivendita_03 += importo;
									tiv.tiv_impo_altri_acquisti_03 += importo1;
									tiv.tiv_impo_ricavi_fatture_03 += importo2;
									tiv.tiv_impo_corrispettivi_03 += importo3;
									tiv.tiv_impo_indetraibile_03 += importo4;
									tiv.tiv_impo_ventilato_03 += importo5;
									tiv.tiv_iva_beni_rivendita_03 += importo6;
									tiv.tiv_iva_altri_acquisti_03 += importo7;
									tiv.tiv_iva_ricavi_fatture_03 += importo8;
									tiv.tiv_iva_corrispettivi_03 += importo9;
									tiv.tiv_iva_indetraibile_03 += importo12;
									tiv.tiv_iva_ventilato_03 += importo10;
									tiv.tiv_iva_split_payment_03 += importo11;
									break;
								case 4:
									tiv.tiv_impo_beni_rivendita_04 += importo;
									tiv.tiv_impo_altri_acquisti_04 += importo1;
									tiv.tiv_impo_ricavi_fatture_04 += importo2;
									tiv.tiv_impo_corrispettivi_04 += importo3;
									tiv.tiv_impo_indetraibile_04 += importo4;
									tiv.tiv_impo_ventilato_04 += importo5;
									tiv.tiv_iva_beni_rivendita_04 += importo6;
									tiv.tiv_iva_altri_acquisti_04 += importo7;
									tiv.tiv_iva_ricavi_fatture_04 += importo8;
									tiv.tiv_iva_corrispettivi_04 += importo9;
									tiv.tiv_iva_indetraibile_04 += importo12;
									tiv.tiv_iva_ventilato_04 += importo10;
									tiv.tiv_iva_split_payment_04 += importo11;
									break;
								case 5:
									tiv.tiv_impo_beni_rivendita_05 += importo;
									tiv.tiv_impo_altri_acquisti_05 += importo1;
									tiv.tiv_impo_ricavi_fatture_05 += importo2;
									tiv.tiv_impo_corrispettivi_05 += importo3;
									tiv.tiv_impo_indetraibile_05 += importo4;
									tiv.tiv_impo_ventilato_05 += importo5;
									tiv.tiv_iva_beni_rivendita_05 += importo6;
									tiv.tiv_iva_altri_acquisti_05 += importo7;
									tiv.tiv_iva_ricavi_fatture_05 += importo8;
									tiv.tiv_iva_corrispettivi_05 += importo9;
									tiv.tiv_iva_indetraibile_05 += importo12;
									tiv.tiv_iva_ventilato_05 += importo10;
									tiv.tiv_iva_split_payment_05 += importo11;
									break;
								case 6:
									tiv.tiv_impo_beni_rivendita_06 += importo;
									tiv.tiv_impo_altri_acquisti_06 += importo1;
									tiv.tiv_impo_ricavi_fatture_06 += importo2;
									tiv.tiv_impo_corrispettivi_06 += importo3;
									tiv.tiv_impo_indetraibile_06 += importo4;
									tiv.tiv_impo_ventilato_06 += importo5;
									tiv.tiv_iva_beni_rivendita_06 += importo6;
									tiv.tiv_iva_altri_acquisti_06 += importo7;
									tiv.tiv_iva_ricavi_fatture_06 += importo8;
									tiv.tiv_iva_corrispettivi_06 += importo9;
									tiv.tiv_iva_indetraibile_06 += importo12;
									tiv.tiv_iva_ventilato_06 += importo10;
									tiv.tiv_iva_split_payment_06 += importo11;
									break;
								case 7:
									tiv.tiv_impo_beni_rivendita_07 += importo;
									tiv.tiv_impo_altri_acquisti_07 += importo1;
									tiv.tiv_impo_ricavi_fatture_07 += importo2;
									tiv.tiv_impo_corrispettivi_07 += importo3;
									tiv.tiv_impo_indetraibile_07 += importo4;
									tiv.tiv_impo_ventilato_07 += importo5;
									tiv.tiv_iva_beni_rivendita_07 += importo6;
									tiv.tiv_iva_altri_acquisti_07 += importo7;
									tiv.tiv_iva_ricavi_fatture_07 += importo8;
									tiv.tiv_iva_corrispettivi_07 += importo9;
									tiv.tiv_iva_indetraibile_07 += importo12;
									tiv.tiv_iva_ventilato_07 += importo10;
									tiv.tiv_iva_split_payment_07 += importo11;
									break;
								case 8:
									tiv.tiv_impo_beni_rivendita_08 += importo;
									tiv.tiv_impo_altri_acquisti_08 += importo1;
									tiv.tiv_impo_ricavi_fatture_08 += importo2;
									tiv.tiv_impo_corrispettivi_08 += importo3;
									tiv.tiv_impo_indetraibile_08 += importo4;
									tiv.tiv_impo_ventilato_08 += importo5;
									tiv.tiv_iva_beni_rivendita_08 += importo6;
									tiv.tiv_iva_altri_acquisti_08 += importo7;
									tiv.tiv_iva_ricavi_fatture_08 += importo8;
									tiv.tiv_iva_corrispettivi_08 += importo9;
									tiv.tiv_iva_indetraibile_08 += importo12;
									tiv.tiv_iva_ventilato_08 += importo10;
									tiv.tiv_iva_split_payment_08 += importo11;
									break;
								case 9:
									tiv.tiv_impo_beni_rivendita_09 += importo;
									tiv.tiv_impo_altri_acquisti_09 += importo1;
									tiv.tiv_impo_ricavi_fatture_09 += importo2;
									tiv.tiv_impo_corrispettivi_09 += importo3;
									tiv.tiv_impo_indetraibile_09 += importo4;
									tiv.tiv_impo_ventilato_09 += importo5;
									tiv.tiv_iva_beni_rivendita_09 += importo6;
									tiv.tiv_iva_altri_acquisti_09 += importo7;
									tiv.tiv_iva_ricavi_fatture_09 += importo8;
									tiv.tiv_iva_corrispettivi_09 += importo9;
									tiv.tiv_iva_indetraibile_09 += importo12;
									tiv.tiv_iva_ventilato_09 += importo10;
									tiv.tiv_iva_split_payment_09 += importo11;
									break;
								case 10:
									tiv.tiv_impo_beni_rivendita_10 += importo;
									tiv.tiv_impo_altri_acquisti_10 += importo1;
									tiv.tiv_impo_ricavi_fatture_10 += importo2;
									tiv.tiv_impo_corrispettivi_10 += importo3;
									tiv.tiv_impo_indetraibile_10 += importo4;
									tiv.tiv_impo_ventilato_10 += importo5;
									tiv.tiv_iva_beni_rivendita_10 += importo6;
									tiv.tiv_iva_altri_acquisti_10 += importo7;
									tiv.tiv_iva_ricavi_fatture_10 += importo8;
									tiv.tiv_iva_corrispettivi_10 += importo9;
									tiv.tiv_iva_indetraibile_10 += importo12;
									tiv.tiv_iva_ventilato_10 += importo10;
									tiv.tiv_iva_split_payment_10 += importo11;
									break;
								case 11:
									tiv.tiv_impo_beni_rivendita_11 += importo;
									tiv.tiv_impo_altri_acquisti_11 += importo1;
									tiv.tiv_impo_ricavi_fatture_11 += importo2;
									tiv.tiv_impo_corrispettivi_11 += importo3;
									tiv.tiv_impo_indetraibile_11 += importo4;
									tiv.tiv_impo_ventilato_11 += importo5;
									tiv.tiv_iva_beni_rivendita_11 += importo6;
									tiv.tiv_iva_altri_acquisti_11 += importo7;
									tiv.tiv_iva_ricavi_fatture_11 += importo8;
									tiv.tiv_iva_corrispettivi_11 += importo9;
									tiv.tiv_iva_indetraibile_11 += importo12;
									tiv.tiv_iva_ventilato_11 += importo10;
									tiv.tiv_iva_split_payment_11 += importo11;
									break;
								// Only n 0 reaches this branch.
								default:
									tiv.tiv_impo_beni_rivendita_00 += importo;
									tiv.tiv_impo_altri_acquisti_00 += importo1;
									tiv.tiv_impo_ricavi_fatture_00 += importo2;
									tiv.tiv_impo_corrispettivi_00 += importo3;
									tiv.tiv_impo_indetraibile_00 += importo4;
									tiv.tiv_impo_ventilato_00 += importo5;
									tiv.tiv_iva_beni_rivendita_00 += importo6;
									tiv.tiv_iva_altri_acquisti_00 += importo7;
									tiv.tiv_iva_ricavi_fatture_00 += importo8;
									tiv.tiv_iva_corrispettivi_00 += importo9;
									tiv.tiv_iva_indetraibile_00 += importo12;
									tiv.tiv_iva_ventilato_00 += importo10;
									tiv.tiv_iva_split_payment_00 += importo11;
									break;
							}
							// Same guard as in the reversal: no VAT totals record is written while
							// its year or code is zero.
							if (tiv.tiv_anno == 0)
								throw new RsaException(RsaException.NullValueMsg, RsaException.NullValueErr);
							if (tiv.tiv_codice == 0)
								throw new RsaException(RsaException.NullValueMsg, RsaException.NullValueErr);
							// The record is written back under the code, section and year that
							// were read into tiv.
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref tiv, "admin.totiva2", "WHERE tiv_codice = ? AND tiv_sez = ? AND tiv_anno = ?");
							cmd.Parameters.Add("@codice", OdbcType.Int).Value = tiv.tiv_codice;
							cmd.Parameters.Add("@sez", OdbcType.Int).Value = tiv.tiv_sez;
							cmd.Parameters.Add("@anno", OdbcType.Int).Value = tiv.tiv_anno;
							cmd.ExecuteNonQuery();
						}
					}
				}
				// ********
				// * Controlla conto e sottoconto delle righe *
				// ********
				foreach (PNotaRowDb row in pno.row_list)
				{
					// Rows with no master, or with an amount below 0.01 in absolute value, are
					// ignored. The posting loop and the row inserts use the same filter, so the
					// stored rows and the totals always cover the same rows.
					if (row.row_mas != 0 && row.row_importo != 0 && Math.Abs(row.row_importo) >= 0.01)
					{
						// Client and supplier rows identify the counterparty by row_sot alone.
						// Every other master needs both an account and a subaccount before it can
						// be posted.
						if (row.row_mas != DbUtils.GetImpoOptions().dit_mas_cli && row.row_mas != DbUtils.GetImpoOptions().dit_mas_for)
						{
							// This check runs after the counterparty and VAT totals of the new
							// version have already been updated, so a failure leaves those changes
							// to the caller's rollback. For example, a row on an ordinary master
							// with account 0 throws ContoErr.
							if (row.row_con == 0)
								throw new RsaException(RsaException.ContoMsg, RsaException.ContoErr);
							// A row with an account but with subaccount 0 throws SotconErr.
							if (row.row_sot == 0)
								throw new RsaException(RsaException.SotconMsg, RsaException.SotconErr);
						}
					}
				}
				// ******************************
				// * Aggiorna Tabelle di Riferimento *
				// ******************************
				foreach (PNotaRowDb row in pno.row_list)
				{
					// Same filter as the row inserts. The totals must receive exactly the rows
					// that get stored.
					if (row.row_mas != 0 && row.row_importo != 0 && Math.Abs(row.row_importo) >= 0.01)
					{
						// The posting follows the reversal, with the same three levels and the
						// same debit-minus-credit balance, but adds row_importo instead of taking
						// it out.
						TotContiDb tot = new TotContiDb();
						DbMessage msg2 = DbMessage.DB_UPDATE;
						DbUtils.Initialize(ref tot);
						// For example, a credit row of 30 on a master record with debit 100 and
						// credit 40 leaves credit 70 and a balance of 30.
						if (!TotContiDb.Search(ref cmd, row.row_mas, 0, 0, pno.pno_sez, pno.pno_data.Year, ref tot, false))
						{
							msg2 = DbMessage.DB_INSERT;
							tot.tco_mas = row.row_mas;
							tot.tco_con = 0;
							tot.tco_sot = 0;
							tot.tco_sez = pno.pno_sez;
							tot.tco_anno = pno.pno_data.Year;
						}
						if (String.Compare(row.row_tipo, "D", StringComparison.CurrentCulture) == 0)
						{
							tot.tco_dare_per += row.row_importo;
							tot.tco_dare_ann += row.row_importo;
						}
						else if (String.Compare(row.row_tipo, "A", StringComparison.CurrentCulture) == 0)
						{
							tot.tco_avere_per += row.row_importo;
							tot.tco_avere_ann += row.row_importo;
						}
						tot.tco_saldo_per = tot.tco_dare_per - tot.tco_avere_per;
						tot.tco_saldo_ann = tot.tco_dare_ann - tot.tco_avere_ann;
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg2, ref tot, "admin.totconti", "WHERE tco_mas = ? AND tco_con = ? AND tco_sot = ? AND tco_sez = ? AND tco_anno = ?");
						cmd.Parameters.Add("@mas", OdbcType.Int).Value = row.row_mas;
						cmd.Parameters.Add("@con", OdbcType.Int).Value = 0;
						cmd.Parameters.Add("@sot", OdbcType.Int).Value = 0;
						cmd.Parameters.Add("@sez", OdbcType.Int).Value = pno.pno_sez;
						cmd.Parameters.Add("@anno", OdbcType.Int).Value = pno.pno_data.Year;
						cmd.ExecuteNonQuery();
						// msg2 and tot are reset before the account level, because tot still holds
						// the record from the master level.
						msg2 = DbMessage.DB_UPDATE;
						DbUtils.Initialize(ref tot);
						if (!TotContiDb.Search(ref cmd, row.row_mas, row.row_con, 0, pno.pno_sez, pno.pno_data.Year, ref tot, false))
						{
							msg2 = DbMessage.DB_INSERT;
							tot.tco_mas = row.row_mas;
							tot.tco_con = row.row_con;
							tot.tco_sot = 0;
							tot.tco_sez = pno.pno_sez;
							tot.tco_anno = pno.pno_data.Year;
						}
						if (String.Compare(row.row_tipo, "D", StringComparison.CurrentCulture) == 0)
						{
							tot.tco_dare_per += row.row_importo;
							tot.tco_dare_ann += row.row_importo;
						}
						else if (String.Compare(row.row_tipo, "A", StringComparison.CurrentCulture) == 0)
						{
							tot.tco_avere_per += row.row_importo;
							tot.tco_avere_ann += row.row_importo;
						}
						tot.tco_saldo_per = tot.tco_dare_per - tot.tco_avere_per;
						tot.tco_saldo_ann = tot.tco_dare_ann - tot.tco_avere_ann;
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg2, ref tot, "admin.totconti", "WHERE tco_mas = ? AND tco_con = ? AND tco_sot = ? AND tco_sez = ? AND tco_anno = ?");
						cmd.Parameters.Add("@mas", OdbcType.Int).Value = row.row_mas;
						cmd.Parameters.Add("@con", OdbcType.Int).Value = row.row_con;
						cmd.Parameters.Add("@sot", OdbcType.Int).Value = 0;
						cmd.Parameters.Add("@sez", OdbcType.Int).Value = pno.pno_sez;
						cmd.Parameters.Add("@anno", OdbcType.Int).Value = pno.pno_data.Year;
						cmd.ExecuteNonQuery();
						// The subaccount level is written for every row that passed the filter,
						// including client and supplier rows, whose subaccount is the counterparty
						// code.
						msg2 = DbMessage.DB_UPDATE;
						DbUtils.Initialize(ref tot);
						if (!TotContiDb.Search(ref cmd, row.row_mas, row.row_con, row.row_sot, pno.pno_sez, pno.pno_data.Year, ref tot, false))
						{
							msg2 = DbMessage.DB_INSERT;
							tot.tco_mas = row.row_mas;
							tot.tco_con = row.row_con;
							tot.tco_sot = row.row_sot;
							tot.tco_sez = pno.pno_sez;
							tot.tco_anno = pno.pno_data.Year;
						}
						if (String.Compare(row.row_tipo, "D", StringComparison.CurrentCulture) == 0)
						{
							tot.tco_dare_per += row.row_importo;
							tot.tco_dare_ann += row.row_importo;
						}
						else if (String.Compare(row.row_tipo, "A", StringComparison.CurrentCulture) == 0)
						{
							tot.tco_avere_per += row.row_importo;
							tot.tco_avere_ann += row.row_importo;
						}
						tot.tco_saldo_per = tot.tco_dare_per - tot.tco_avere_per;
						tot.tco_saldo_ann = tot.tco_dare_ann - tot.tco_avere_ann;
						cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg2, ref tot, "admin.totconti", "WHERE tco_mas = ? AND tco_con = ? AND tco_sot = ? AND tco_sez = ? AND tco_anno = ?");
						cmd.Parameters.Add("@mas", OdbcType.Int).Value = row.row_mas;
						cmd.Parameters.Add("@con", OdbcType.Int).Value = row.row_con;
						cmd.Parameters.Add("@sot", OdbcType.Int).Value = row.row_sot;
						cmd.Parameters.Add("@sez", OdbcType.Int).Value = pno.pno_sez;
						cmd.Parameters.Add("@anno", OdbcType.Int).Value = pno.pno_data.Year;
						cmd.ExecuteNonQuery();
					}
				}
			}
			// ********************************
			// * Memorizza testata registrazione iva *
			// ********************************
			pno.pno_saved = 1;
			// Only the insert, update, rewrite, RICREA and delete cases write anything. Any other
			// message reaching here writes nothing.
			switch (msg)
			{
				// Insert writes the header first, because its final pno_codice is only known once
				// the insert succeeds.
				case DbMessage.DB_INSERT:
					// The header insert is retried with pno_codice raised by one each time the key
					// is already taken. For example, if 500 is taken the code tries 501, then 502,
					// until a free code is found. Any other ODBC error is rethrown. Rows,
					// cost-centre splits and VAT lines are written after this loop, so they all
					// use the final code.
					while (true)
					{
						try
						{
							// ExcludeFields is passed to the header statement here and in the
							// update, rewrite and RICREA cases.
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref pno, "admin.pnota1", null, ExcludeFields);
							cmd.ExecuteNonQuery();
						}
						catch (OdbcException ex)
						{
							// IsDupKeyErr decides whether the failure is a key already in use.
							// Only then is the code raised and the insert tried again.
							if (DbUtils.IsDupKeyErr(ex))
								pno.pno_codice++;
							else
								throw;
							// This continue runs only after a duplicate key, because every other
							// error has already been rethrown.
							continue;
						}
						// This break is reached only after the header insert succeeds.
						break;
					}
					// **********
					// * Righe *
					// **********
					int idx = 0;
					foreach (PNotaRowDb row in pno.row_list)
					{
						// Rows with no master, or with an amount under 0.01 in absolute value, are
						// not stored. They are the same rows the posting skipped.
						if (row.row_mas != 0 && row.row_importo != 0 && Math.Abs(row.row_importo) >= 0.01)
						{
							// Each stored row takes its key, operation and date from the header,
							// so the rows carry the header's final code.
							row.row_operazione = pno.pno_operazione;
							row.row_codice = pno.pno_codice;
							// row_idx counts stored rows only. For example, rows with amounts 100,
							// 0 and -100 get indexes 0 and 1, and the zero row is dropped.
							row.row_idx = idx;
							row.row_data = pno.pno_data;
							idx++;
							// Rows without a document number take the header's number. The
							// document date is copied only when the row's number matches the
							// header's.
							if (String.IsNullOrWhiteSpace(row.row_n_doc))
								row.row_n_doc = pno.pno_doc;
							// row_d_doc is cleared first. For example, with header document 17, a
							// row left blank becomes 17 and gets the header's document date, while
							// a row with its own number 18 gets no date.
							row.row_d_doc = null;
							if (String.Compare(pno.pno_doc, row.row_n_doc, StringComparison.CurrentCulture) == 0)
								row.row_d_doc = pno.pno_data_doc;
							// Rows without their own causal get the entry's causal. Their
							// description is filled only if it is empty.
							if (row.row_codcac == 0)
							{
								// row_codcac 0 means the row has no causal of its own.
								row.row_codcac = pno.pno_cau;
								if (String.IsNullOrWhiteSpace(row.row_descac))
									row.row_descac = pno.pno_des_cau + pno.pno_desc;
							}
							// Register and section are copied from the header and replace whatever
							// the row carried.
							row.row_reg = pno.pno_reg;
							row.row_sez = pno.pno_sez;
							// Client and supplier rows store their subaccount as the counterparty
							// code. All other rows store the counterparty's name.
							if (row.row_mas == DbUtils.GetImpoOptions().dit_mas_cli || row.row_mas == DbUtils.GetImpoOptions().dit_mas_for)
								row.row_clifor = row.row_sot;
							// newdittane is empty when the entry has no counterparty, so those
							// rows get an empty row_clfo.
							if (row.row_mas != DbUtils.GetImpoOptions().dit_mas_cli && row.row_mas != DbUtils.GetImpoOptions().dit_mas_for)
								row.row_clfo = newdittane;
							// Trim throws on a null string, so these row fields must not be null
							// when they arrive here.
							row.row_tipo = row.row_tipo.Trim();
							row.row_des = row.row_des.Trim();
							row.row_descac = row.row_descac.Trim();
							row.row_n_doc = row.row_n_doc.Trim();
							row.row_clfo = row.row_clfo.Trim();
							row.row_user = row.row_user.Trim();
							// A foreach variable cannot be passed by ref, so row is copied to
							// rowRef. PNotaRowDb is modified through row inside the loop, so it is
							// a class, and both names refer to the same object.
							PNotaRowDb rowRef = row;
							// Each filtered row is inserted under the header's final code, with
							// the same exclusion list that was used to read the old rows.
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref rowRef, "admin.pnotaro2", null, PNotaRowDb.GetJoinExcludeFields());
							cmd.ExecuteNonQuery();
							// **********
							// * Ccost *
							// **********
							if (row.pco_list != null)
							{
								// The cost-centre splits are numbered from 1 and only count
								// non-zero amounts. Their sum must equal the row amount to two
								// decimals. For example, a row of 100 split 60 + 40 gives 0 and
								// passes, while 60 + 30 gives -10 and throws. The check runs after
								// the inserts, so the caller's rollback decides what remains. If
								// every split is zero, the total stays 0 and the check is skipped.
								int index = 0;
								double totale = 0;
								foreach (PNotaCcoDb pco in row.pco_list)
								{
									// Splits under 0.01 in absolute value are neither stored nor
									// counted in the total.
									if (pco.pco_importo != 0 && Math.Abs(pco.pco_importo) >= 0.01)
									{
										index++;
										totale += pco.pco_importo;
										// pco_codice and pco_row tie each split to its row through
										// the header code and row_idx. pco_tipo follows the row's
										// debit or credit type.
										pco.pco_codice = row.row_codice;
										pco.pco_row = row.row_idx;
										pco.pco_idx = index;
										pco.pco_data = row.row_data;
										pco.pco_tipo = row.row_tipo;
										pco.pco_user = pno.pno_user;
										// The split uses the same by-ref copy as the row.
										PNotaCcoDb pcoRef = pco;
										cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref pcoRef, "admin.pnotacco", null, PNotaCcoDb.GetJoinExcludeFields());
										cmd.ExecuteNonQuery();
									}
								}
								if (totale != 0)
								{
									totale -= row.row_importo;
									// For example, a row of 100 split into 33.33, 33.33 and 33.34
									// leaves a difference of 0 and passes.
									if (!totale.TestIfZero(2))
										throw new RsaException(RsaException.RipartizioneMsg, RsaException.RipartizioneErr);
								}
							}
						}
					}
					// *******
					// * Iva *
					// *******
					if (pno.pno_hideiva == 0 && pno.pno_sosp_iva == 0)
					{
						// idx0 counts only the VAT slots that have a code, so piv_idx runs from 0
						// with no gaps even if, say, slot 2 is empty and slot 4 is filled. idx is
						// the row counter reused here as the slot number from 0 to 6.
						int idx0 = 0;
						// idx restarts at 0 here as the slot number. The row count it held is no
						// longer needed.
						for (idx = 0; idx < 7; idx++)
						{
							// A fresh PNotaIvaDb is built for each slot and is inserted only if
							// the slot has a VAT code.
							PNotaIvaDb piv = new PNotaIvaDb();
							piv.piv_codice = pno.pno_codice;
							piv.piv_idx = idx0;
							piv.piv_data = pno.pno_data;
							piv.piv_sez = pno.pno_sez;
							piv.piv_reg = pno.pno_reg;
							// The slot's code, type, taxable amount, rate, tax, indicator and
							// breakdown amounts are copied field for field.
							switch (idx)
							{
								case 1:
									piv.piv_iva = pno.pno_iva_1;
									piv.piv_tip = pno.pno_tip_1;
									piv.piv_impo = pno.pno_impo_1;
									piv.piv_aliq = pno.pno_aliq_1;
									piv.piv_imposta = pno.pno_imposta_1;
									piv.piv_ind = pno.pno_ind_1;
									piv.piv_impo_beni_rivendita = pno.pno_impo_beni_rivendita_1;
									piv.piv_impo_altri_acquisti = pno.pno_impo_altri_acquisti_1;
									piv.piv_impo_ricavi_fatture = pno.pno_impo_ricavi_fatture_1;
									piv.piv_impo_corrispettivi = pno.pno_impo_corrispettivi_1;
									piv.piv_impo_indetraibile = pno.pno_impo_indetraibile_1;
									piv.piv_impo_ventilato = pno.pno_impo_ventilato_1;
									piv.piv_iva_beni_rivendita = pno.pno_iva_beni_rivendita_1;
									piv.piv_iva_altri_acquisti = pno.pno_iva_altri_acquisti_1;
									piv.piv_iva_ricavi_fatture = pno.pno_iva_ricavi_fatture_1;
									piv.piv_iva_corrispettivi = pno.pno_iva_corrispettivi_1;
									piv.piv_iva_indetraibile = pno.pno_iva_indetraibile_1;
									piv.piv_iva_ventilato = pno.pno_iva_ventilato_1;
									piv.piv_iva_split_payment = pno.pno_iva_split_payment_1;
									break;
								case 2:
									piv.piv_iva = pno.pno_iva_2;
									piv.piv_tip = pno.pno_tip_2;
									piv.piv_impo = pno.pno_impo_2;
									piv.piv_aliq = pno.pno_aliq_2;
									piv.piv_imposta = pno.pno_imposta_2;
									piv.piv_ind = pno.pno_ind_2;
									piv.piv_impo_beni_rivendita = pno.pno_impo_beni_rivendita_2;
									piv.piv_impo_altri_acquisti = pno.pno_impo_altri_acquisti_2;
									piv.piv_impo_ricavi_fatture = pno.pno_impo_ricavi_fatture_2;
									piv.piv_impo_corrispettivi = pno.pno_impo_corrispettivi_2;
									piv.piv_impo_indetraibile = pno.pno_impo_indetraibile_2;
									piv.piv_impo_ventilato = pno.pno_impo_ventilato_2;
									piv.piv_iva_beni_rivendita = pno.pno_iva_beni_rivendita_2;
									piv.piv_iva_altri_acquisti = pno.pno_iva_altri_acquisti_2;
									piv.piv_iva_ricavi_fatture = pno.pno_iva_ricavi_fatture_2;
									piv.piv_iva_corrispettivi = pno.pno_iva_corrispettivi_2;
									piv.piv_iva_indetraibile = pno.pno_iva_indetraibile_2;
									piv.piv_iva_ventilato = pno.pno_iva_ventilato_2;
									piv.piv_iva_split_payment = pno.pno_iva_split_payment_2;
									break;
								case 3:
									piv.piv_iva = pno.pno_iva_3;
									piv.piv_tip = pno.pno_tip_3;
									piv.piv_impo = pno.pno_impo_3;
									piv.piv_aliq = pno.pno_aliq_3;
									piv.piv_imposta = pno.pno_imposta_3;
									piv.piv_ind = pno.pno_ind_3;
									piv.piv_impo_beni_rivendita = pno.pno_impo_beni_rivendita_3;
									piv.piv_impo_altri_acquisti = pno.pno_impo_altri_acquisti_3;
									piv.piv_impo_ricavi_fatture = pno.pno_impo_ricavi_fatture_3;
									piv.piv_impo_corrispettivi = pno.pno_impo_corrispettivi_3;
									piv.piv_impo_indetraibile = pno.pno_impo_indetraibile_3;
									piv.piv_impo_ventilato = pno.pno_impo_ventilato_3;
									piv.piv_iva_beni_rivendita = pno.pno_iva_beni_rivendita_3;
									piv.piv_iva_altri_acquisti = pno.pno_iva_altri_acquisti_3;
									piv.piv_iva_ricavi_fatture = pno.pno_iva_ricavi_fatture_3;
									piv.piv_iva_corrispettivi = pno.pno_iva_corrispettivi_3;
									piv.piv_iva_indetraibile = pno.pno_iva_indetraibile_3;
									piv.piv_iva_ventilato = pno.pno_iva_ventilato_3;
									piv.piv_iva_split_payment = pno.pno_iva_split_payment_3;
									break;
								case 4:
									piv.piv_iva = pno.pno_iva_4;
									piv.piv_tip = pno.pno_tip_4;
									piv.piv_impo = pno.pno_impo_4;
									piv.piv_aliq = pno.pno_aliq_4;
									piv.piv_imposta = pno.pno_imposta_4;
									piv.piv_ind = pno.pno_ind_4;
									piv.piv_impo_beni_rivendita = pno.pno_impo_beni_rivendita_4;
									piv.piv_impo_altri_acquisti = pno.pno_impo_altri_acquisti_4;
									piv.piv_impo_ricavi_fatture = pno.pno_impo_ricavi_fatture_4;
									piv.piv_impo_corrispettivi = pno.pno_impo_corrispettivi_4;
									piv.piv_impo_indetraibile = pno.pno_impo_indetraibile_4;
									piv.piv_impo_ventilato = pno.pno_impo_ventilato_4;
									piv.piv_iva_beni_rivendita = pno.pno_iva_beni_rivendita_4;
									piv.piv_iva_altri_acquisti = pno.pno_iva_altri_acquisti_4;
									piv.piv_iva_ricavi_fatture = pno.pno_iva_ricavi_fatture_4;
									piv.piv_iva_corrispettivi = pno.pno_iva_corrispettivi_4;
									piv.piv_iva_indetraibile = pno.pno_iva_indetraibile_4;
									piv.piv_iva_ventilato = pno.pno_iva_ventilato_4;
									piv.piv_iva_split_payment = pno.pno_iva_split_payment_4;
									break;
								case 5:
									piv.piv_iva = pno.pno_iva_5;
									piv.piv_tip = pno.pno_tip_5;
									piv.piv_impo = pno.pno_impo_5;
									piv.piv_aliq = pno.pno_aliq_5;
									piv.piv_imposta = pno.pno_imposta_5;
									piv.piv_ind = pno.pno_ind_5;
									piv.piv_impo_beni_rivendita = pno.pno_impo_beni_rivendita_5;
									piv.piv_impo_altri_acquisti = pno.pno_impo_altri_acquisti_5;
									piv.piv_impo_ricavi_fatture = pno.pno_impo_ricavi_fatture_5;
									piv.piv_impo_corrispettivi = pno.pno_impo_corrispettivi_5;
									piv.piv_impo_indetraibile = pno.pno_impo_indetraibile_5;
									piv.piv_impo_ventilato = pno.pno_impo_ventilato_5;
									piv.piv_iva_beni_rivendita = pno.pno_iva_beni_rivendita_5;
									piv.piv_iva_altri_acquisti = pno.pno_iva_altri_acquisti_5;
									piv.piv_iva_ricavi_fatture = pno.pno_iva_ricavi_fatture_5;
									piv.piv_iva_corrispettivi = pno.pno_iva_corrispettivi_5;
									piv.piv_iva_indetraibile = pno.pno_iva_indetraibile_5;
									piv.piv_iva_ventilato = pno.pno_iva_ventilato_5;
									piv.piv_iva_split_payment = pno.pno_iva_split_payment_5;
									break;
								case 6:
									piv.piv_iva = pno.pno_iva_6;
									piv.piv_tip = pno.pno_tip_6;
									piv.piv_impo = pno.pno_impo_6;
									piv.piv_aliq = pno.pno_aliq_6;
									piv.piv_imposta = pno.pno_imposta_6;
									piv.piv_ind = pno.pno_ind_6;
									piv.piv_impo_beni_rivendita = pno.pno_impo_beni_rivendita_6;
									piv.piv_impo_altri_acquisti = pno.pno_impo_altri_acquisti_6;
									piv.piv_impo_ricavi_fatture = pno.pno_impo_ricavi_fatture_6;
									piv.piv_impo_corrispettivi = pno.pno_impo_corrispettivi_6;
									piv.piv_impo_indetraibile = pno.pno_impo_indetraibile_6;
									piv.piv_impo_ventilato = pno.pno_impo_ventilato_6;
									piv.piv_iva_beni_rivendita = pno.pno_iva_beni_rivendita_6;
									piv.piv_iva_altri_acquisti = pno.pno_iva_altri_acquisti_6;
									piv.piv_iva_ricavi_fatture = pno.pno_iva_ricavi_fatture_6;
									piv.piv_iva_corrispettivi = pno.pno_iva_corrispettivi_6;
									piv.piv_iva_indetraibile = pno.pno_iva_indetraibile_6;
									piv.piv_iva_ventilato = pno.pno_iva_ventilato_6;
									piv.piv_iva_split_payment = pno.pno_iva_split_payment_6;
									break;
								// Slot 0 is filled in the default branch.
								default:
									piv.piv_iva = pno.pno_iva_0;
									piv.piv_tip = pno.pno_tip_0;
									piv.piv_impo = pno.pno_impo_0;
									piv.piv_aliq = pno.pno_aliq_0;
									piv.piv_imposta = pno.pno_imposta_0;
									piv.piv_ind = pno.pno_ind_0;
									piv.piv_impo_beni_rivendita = pno.pno_impo_beni_rivendita_0;
									piv.piv_impo_altri_acquisti = pno.pno_impo_altri_acquisti_0;
									piv.piv_impo_ricavi_fatture = pno.pno_impo_ricavi_fatture_0;
									piv.piv_impo_corrispettivi = pno.pno_impo_corrispettivi_0;
									piv.piv_impo_indetraibile = pno.pno_impo_indetraibile_0;
									piv.piv_impo_ventilato = pno.pno_impo_ventilato_0;
									piv.piv_iva_beni_rivendita = pno.pno_iva_beni_rivendita_0;
									piv.piv_iva_altri_acquisti = pno.pno_iva_altri_acquisti_0;
									piv.piv_iva_ricavi_fatture = pno.pno_iva_ricavi_fatture_0;
									piv.piv_iva_corrispettivi = pno.pno_iva_corrispettivi_0;
									piv.piv_iva_indetraibile = pno.pno_iva_indetraibile_0;
									piv.piv_iva_ventilato = pno.pno_iva_ventilato_0;
									piv.piv_iva_split_payment = pno.pno_iva_split_payment_0;
									break;
							}
							// idx0 is raised after it has been assigned to piv_idx, so the first
							// stored line gets index 0.
							if (piv.piv_iva != 0)
							{
								idx0++;
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref piv, "admin.pnotaiv1");
								cmd.ExecuteNonQuery();
							}
						}
					}
					// ****************************
					// * Aggiorna progressivi iva  *
					// ****************************
					if (pno.pno_reg > 1)
					{
						// Protocol counters are updated on insert only, and the update case leaves
						// them alone. An entry whose register is 0 or 1 updates no counter.
						TotSezioniDb tse = new TotSezioniDb();
						// The section totals for the entry's section and calendar year are read
						// here. If none exist, the else branch creates them.
						if (TotSezioniDb.Search(ref cmd, pno.pno_sez, pno.pno_data.Year, ref tse, false))
						{
							// update records whether any counter went up, and the record is
							// written only in that case.
							bool update = false;
							tse.tse_user = pno.pno_user;
							switch (pno.pno_reg - 2)
							{
								// The counter is chosen by pno_reg minus 2. Register 3 uses
								// counter 1 and register 7 uses counter 5, while register 2 or any
								// register above 7 falls to counter 0.
								case 1:
									// The counter only moves up. An entry with a protocol lower
									// than or equal to the stored one leaves it unchanged, so
									// re-entering older documents never lowers the next protocol
									// number.
									if (tse.tse_prog_iva_1 < pno.pno_prot)
									{
										update = true;
										tse.tse_prog_iva_1 = pno.pno_prot;
									}
									break;
								case 2:
									if (tse.tse_prog_iva_2 < pno.pno_prot)
									{
										update = true;
										tse.tse_prog_iva_2 = pno.pno_prot;
									}
									break;
								case 3:
									if (tse.tse_prog_iva_3 < pno.pno_prot)
									{
										update = true;
										tse.tse_prog_iva_3 = pno.pno_prot;
									}
									break;
								case 4:
									if (tse.tse_prog_iva_4 < pno.pno_prot)
									{
										update = true;
										tse.tse_prog_iva_4 = pno.pno_prot;
									}
									break;
								case 5:
									if (tse.tse_prog_iva_5 < pno.pno_prot)
									{
										update = true;
										tse.tse_prog_iva_5 = pno.pno_prot;
									}
									break;
								default:
									if (tse.tse_prog_iva_0 < pno.pno_prot)
									{
										update = true;
										tse.tse_prog_iva_0 = pno.pno_prot;
									}
									break;
							}
							// The section totals are written only when a counter actually went up,
							// so an unchanged protocol causes no update.
							if (update)
							{
								// The section totals are keyed by the section code and the
								// calendar year of the entry date.
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref tse, "admin.totsez", "WHERE tse_codice = ? AND tse_anno = ?");
								cmd.Parameters.Add("@codice", OdbcType.Int).Value = pno.pno_sez;
								cmd.Parameters.Add("@anno", OdbcType.Int).Value = pno.pno_data.Year;
								cmd.ExecuteNonQuery();
							}
						}
						else
						{
							// ********************
							// * Crea Totale Sezione *
							// ********************
							DbUtils.Initialize(ref tse);
							// A new section record starts from Initialize and gets the key, the
							// user and the entry's protocol as its only counter value.
							tse.tse_codice = pno.pno_sez;
							tse.tse_anno = pno.pno_data.Year;
							tse.tse_user = pno.pno_user;
							switch (pno.pno_reg - 2)
							{
								case 1:
									tse.tse_prog_iva_1 = pno.pno_prot;
									break;
								case 2:
									tse.tse_prog_iva_2 = pno.pno_prot;
									break;
								case 3:
									tse.tse_prog_iva_3 = pno.pno_prot;
									break;
								case 4:
									tse.tse_prog_iva_4 = pno.pno_prot;
									break;
								case 5:
									tse.tse_prog_iva_5 = pno.pno_prot;
									break;
								default:
									tse.tse_prog_iva_0 = pno.pno_prot;
									break;
							}
							// The new section record is inserted with no WHERE text.
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref tse, "admin.totsez");
							cmd.ExecuteNonQuery();
						}
					}
					// ***********
					// * Reletta *
					// ***********
					Reload(ref cmd, ref pno, joined);
					break;
				// Update rewrites the header in place. The reversal has already removed the old
				// rows, VAT lines and splits, and they are inserted again below.
				case DbMessage.DB_UPDATE:
					// ************
					// * Aggiorna *
					// ************
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref pno, "admin.pnota1", "WHERE pno_codice = ?", ExcludeFields);
					// The code comes from pno, which passed the version check against the stored
					// entry with the same code.
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = pno.pno_codice;
					cmd.ExecuteNonQuery();
					// **********
					// * Righe *
					// **********
					idx = 0;
					// Rows are handled the same way as in the insert case, under the unchanged
					// header code.
					foreach (PNotaRowDb row in pno.row_list)
					{
						if (row.row_mas != 0 && row.row_importo != 0 && Math.Abs(row.row_importo) >= 0.01)
						{
							row.row_operazione = pno.pno_operazione;
							row.row_codice = pno.pno_codice;
							row.row_idx = idx;
							row.row_data = pno.pno_data;
							idx++;
							if (String.IsNullOrWhiteSpace(row.row_n_doc))
								row.row_n_doc = pno.pno_doc;
							row.row_d_doc = null;
							if (String.Compare(pno.pno_doc, row.row_n_doc, StringComparison.CurrentCulture) == 0)
								row.row_d_doc = pno.pno_data_doc;
							if (row.row_codcac == 0)
							{
								row.row_codcac = pno.pno_cau;
								if (String.IsNullOrWhiteSpace(row.row_descac))
									row.row_descac = pno.pno_des_cau + pno.pno_desc;
							}
							row.row_reg = pno.pno_reg;
							row.row_sez = pno.pno_sez;
							if (row.row_mas == DbUtils.GetImpoOptions().dit_mas_cli || row.row_mas == DbUtils.GetImpoOptions().dit_mas_for)
								row.row_clifor = row.row_sot;
							if (row.row_mas != DbUtils.GetImpoOptions().dit_mas_cli && row.row_mas != DbUtils.GetImpoOptions().dit_mas_for)
								row.row_clfo = newdittane;
							row.row_tipo = row.row_tipo.Trim();
							row.row_des = row.row_des.Trim();
							row.row_descac = row.row_descac.Trim();
							row.row_n_doc = row.row_n_doc.Trim();
							row.row_clfo = row.row_clfo.Trim();
							row.row_user = row.row_user.Trim();
							PNotaRowDb rowRef = row;
							// The old rows were deleted during the reversal, so rows are inserted
							// here rather than updated.
							cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref rowRef, "admin.pnotaro2", null, PNotaRowDb.GetJoinExcludeFields());
							cmd.ExecuteNonQuery();
							// **********
							// * Ccost *
							// **********
							if (row.pco_list != null)
							{
								// Same split rule as on insert: numbered from 1, non-zero amounts
								// only, and the sum must match the row amount to two decimals
								// unless every split is zero.
								int index = 0;
								double totale = 0;
								foreach (PNotaCcoDb pco in row.pco_list)
								{
									if (pco.pco_importo != 0 && Math.Abs(pco.pco_importo) >= 0.01)
									{
										index++;
										totale += pco.pco_importo;
										pco.pco_codice = row.row_codice;
										pco.pco_row = row.row_idx;
										pco.pco_idx = index;
										pco.pco_data = row.row_data;
										pco.pco_tipo = row.row_tipo;
										pco.pco_user = pno.pno_user;
										PNotaCcoDb pcoRef = pco;
										cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref pcoRef, "admin.pnotacco", null, PNotaCcoDb.GetJoinExcludeFields());
										cmd.ExecuteNonQuery();
									}
								}
								if (totale != 0)
								{
									totale -= row.row_importo;
									if (!totale.TestIfZero(2))
										throw new RsaException(RsaException.RipartizioneMsg, RsaException.RipartizioneErr);
								}
							}
						}
					}
					// *******
					// * Iva *
					// *******
					if (pno.pno_hideiva == 0 && pno.pno_sosp_iva == 0)
					{
						// Same numbering as on insert: piv_idx only counts slots with a VAT code.
						// The old VAT lines were deleted during the reversal, so they are all
						// rewritten here.
						int idx0 = 0;
						// The VAT lines are rebuilt from the seven header slots exactly as on
						// insert.
						for (idx = 0; idx < 7; idx++)
						{
							PNotaIvaDb piv = new PNotaIvaDb();
							piv.piv_codice = pno.pno_codice;
							piv.piv_idx = idx0;
							piv.piv_data = pno.pno_data;
							piv.piv_sez = pno.pno_sez;
							piv.piv_reg = pno.pno_reg;
							switch (idx)
							{
								case 1:
									piv.piv_iva = pno.pno_iva_1;
									piv.piv_tip = pno.pno_tip_1;
									piv.piv_impo = pno.pno_impo_1;
									piv.piv_aliq = pno.pno_aliq_1;
									piv.piv_imposta = pno.pno_imposta_1;
									piv.piv_ind = pno.pno_ind_1;
									piv.piv_impo_beni_rivendita = pno.pno_impo_beni_rivendita_1;
									piv.piv_impo_altri_acquisti = pno.pno_impo_altri_acquisti_1;
									piv.piv_impo_ricavi_fatture = pno.pno_impo_ricavi_fatture_1;
									piv.piv_impo_corrispettivi = pno.pno_impo_corrispettivi_1;
									piv.piv_impo_indetraibile = pno.pno_impo_indetraibile_1;
									piv.piv_impo_ventilato = pno.pno_impo_ventilato_1;
									piv.piv_iva_beni_rivendita = pno.pno_iva_beni_rivendita_1;
									piv.piv_iva_altri_acquisti = pno.pno_iva_altri_acquisti_1;
									piv.piv_iva_ricavi_fatture = pno.pno_iva_ricavi_fatture_1;
									piv.piv_iva_corrispettivi = pno.pno_iva_corrispettivi_1;
									piv.piv_iva_indetraibile = pno.pno_iva_indetraibile_1;
									piv.piv_iva_ventilato = pno.pno_iva_ventilato_1;
									piv.piv_iva_split_payment = pno.pno_iva_split_payment_1;
									break;
								case 2:
									piv.piv_iva = pno.pno_iva_2;
									piv.piv_tip = pno.pno_tip_2;
									piv.piv_impo = pno.pno_impo_2;
									piv.piv_aliq = pno.pno_aliq_2;
									piv.piv_imposta = pno.pno_imposta_2;
									piv.piv_ind = pno.pno_ind_2;
									piv.piv_impo_beni_rivendita = pno.pno_impo_beni_rivendita_2;
									piv.piv_impo_altri_acquisti = pno.pno_impo_altri_acquisti_2;
									piv.piv_impo_ricavi_fatture = pno.pno_impo_ricavi_fatture_2;
									piv.piv_impo_corrispettivi = pno.pno_impo_corrispettivi_2;
									piv.piv_impo_indetraibile = pno.pno_impo_indetraibile_2;
									piv.piv_impo_ventilato = pno.pno_impo_ventilato_2;
									piv.piv_iva_beni_rivendita = pno.pno_iva_beni_rivendita_2;
									piv.piv_iva_altri_acquisti = pno.pno_iva_altri_acquisti_2;
									piv.piv_iva_ricavi_fatture = pno.pno_iva_ricavi_fatture_2;
									piv.piv_iva_corrispettivi = pno.pno_iva_corrispettivi_2;
									piv.piv_iva_indetraibile = pno.pno_iva_indetraibile_2;
									piv.piv_iva_ventilato = pno.pno_iva_ventilato_2;
									piv.piv_iva_split_payment = pno.pno_iva_split_payment_2;
									break;
								case 3:
									piv.piv_iva = pno.pno_iva_3;
									piv.piv_tip = pno.pno_tip_3;
									piv.piv_impo = pno.pno_impo_3;
									piv.piv_aliq = pno.pno_aliq_3;
									piv.piv_imposta = pno.pno_imposta_3;
									piv.piv_ind = pno.pno_ind_3;
									piv.piv_impo_beni_rivendita = pno.pno_impo_beni_rivendita_3;
									piv.piv_impo_altri_acquisti = pno.pno_impo_altri_acquisti_3;
									piv.piv_impo_ricavi_fatture = pno.pno_impo_ricavi_fatture_3;
									piv.piv_impo_corrispettivi = pno.pno_impo_corrispettivi_3;
									piv.piv_impo_indetraibile = pno.pno_impo_indetraibile_3;
									piv.piv_impo_ventilato = pno.pno_impo_ventilato_3;
									piv.piv_iva_beni_rivendita = pno.pno_iva_beni_rivendita_3;
									piv.piv_iva_altri_acquisti = pno.pno_iva_altri_acquisti_3;
									piv.piv_iva_ricavi_fatture = pno.pno_iva_ricavi_fatture_3;
									piv.piv_iva_corrispettivi = pno.pno_iva_corrispettivi_3;
									piv.piv_iva_indetraibile = pno.pno_iva_indetraibile_3;
									piv.piv_iva_ventilato = pno.pno_iva_ventilato_3;
									piv.piv_iva_split_payment = pno.pno_iva_split_payment_3;
									break;
								case 4:
									piv.piv_iva = pno.pno_iva_4;
									piv.piv_tip = pno.pno_tip_4;
									piv.piv_impo = pno.pno_impo_4;
									piv.piv_aliq = pno.pno_aliq_4;
									piv.piv_imposta = pno.pno_imposta_4;
									piv.piv_ind = pno.pno_ind_4;
									piv.piv_impo_beni_rivendita = pno.pno_impo_beni_rivendita_4;
									piv.piv_impo_altri_acquisti = pno.pno_impo_altri_acquisti_4;
									piv.piv_impo_ricavi_fatture = pno.pno_impo_ricavi_fatture_4;
									piv.piv_impo_corrispettivi = pno.pno_impo_corrispettivi_4;
									piv.piv_impo_indetraibile = pno.pno_impo_indetraibile_4;
									piv.piv_impo_ventilato = pno.pno_impo_ventilato_4;
									piv.piv_iva_beni_rivendita = pno.pno_iva_beni_rivendita_4;
									piv.piv_iva_altri_acquisti = pno.pno_iva_altri_acquisti_4;
									piv.piv_iva_ricavi_fatture = pno.pno_iva_ricavi_fatture_4;
									piv.piv_iva_corrispettivi = pno.pno_iva_corrispettivi_4;
									piv.piv_iva_indetraibile = pno.pno_iva_indetraibile_4;
									piv.piv_iva_ventilato = pno.pno_iva_ventilato_4;
									piv.piv_iva_split_payment = pno.pno_iva_split_payment_4;
									break;
								case 5:
									piv.piv_iva = pno.pno_iva_5;
									piv.piv_tip = pno.pno_tip_5;
									piv.piv_impo = pno.pno_impo_5;
									piv.piv_aliq = pno.pno_aliq_5;
									piv.piv_imposta = pno.pno_imposta_5;
									piv.piv_ind = pno.pno_ind_5;
									piv.piv_impo_beni_rivendita = pno.pno_impo_beni_rivendita_5;
									piv.piv_impo_altri_acquisti = pno.pno_impo_altri_acquisti_5;
									piv.piv_impo_ricavi_fatture = pno.pno_impo_ricavi_fatture_5;
									piv.piv_impo_corrispettivi = pno.pno_impo_corrispettivi_5;
									piv.piv_impo_indetraibile = pno.pno_impo_indetraibile_5;
									piv.piv_impo_ventilato = pno.pno_impo_ventilato_5;
									piv.piv_iva_beni_rivendita = pno.pno_iva_beni_rivendita_5;
									piv.piv_iva_altri_acquisti = pno.pno_iva_altri_acquisti_5;
									piv.piv_iva_ricavi_fatture = pno.pno_iva_ricavi_fatture_5;
									piv.piv_iva_corrispettivi = pno.pno_iva_corrispettivi_5;
									piv.piv_iva_indetraibile = pno.pno_iva_indetraibile_5;
									piv.piv_iva_ventilato = pno.pno_iva_ventilato_5;
									piv.piv_iva_split_payment = pno.pno_iva_split_payment_5;
									break;
								case 6:
									piv.piv_iva = pno.pno_iva_6;
									piv.piv_tip = pno.pno_tip_6;
									piv.piv_impo = pno.pno_impo_6;
									piv.piv_aliq = pno.pno_aliq_6;
									piv.piv_imposta = pno.pno_imposta_6;
									piv.piv_ind = pno.pno_ind_6;
									piv.piv_impo_beni_rivendita = pno.pno_impo_beni_rivendita_6;
									piv.piv_impo_altri_acquisti = pno.pno_impo_altri_acquisti_6;
									piv.piv_impo_ricavi_fatture = pno.pno_impo_ricavi_fatture_6;
									piv.piv_impo_corrispettivi = pno.pno_impo_corrispettivi_6;
									piv.piv_impo_indetraibile = pno.pno_impo_indetraibile_6;
									piv.piv_impo_ventilato = pno.pno_impo_ventilato_6;
									piv.piv_iva_beni_rivendita = pno.pno_iva_beni_rivendita_6;
									piv.piv_iva_altri_acquisti = pno.pno_iva_altri_acquisti_6;
									piv.piv_iva_ricavi_fatture = pno.pno_iva_ricavi_fatture_6;
									piv.piv_iva_corrispettivi = pno.pno_iva_corrispettivi_6;
									piv.piv_iva_indetraibile = pno.pno_iva_indetraibile_6;
									piv.piv_iva_ventilato = pno.pno_iva_ventilato_6;
									piv.piv_iva_split_payment = pno.pno_iva_split_payment_6;
									break;
								default:
									piv.piv_iva = pno.pno_iva_0;
									piv.piv_tip = pno.pno_tip_0;
									piv.piv_impo = pno.pno_impo_0;
									piv.piv_aliq = pno.pno_aliq_0;
									piv.piv_imposta = pno.pno_imposta_0;
									piv.piv_ind = pno.pno_ind_0;
									piv.piv_impo_beni_rivendita = pno.pno_impo_beni_rivendita_0;
									piv.piv_impo_altri_acquisti = pno.pno_impo_altri_acquisti_0;
									piv.piv_impo_ricavi_fatture = pno.pno_impo_ricavi_fatture_0;
									piv.piv_impo_corrispettivi = pno.pno_impo_corrispettivi_0;
									piv.piv_impo_indetraibile = pno.pno_impo_indetraibile_0;
									piv.piv_impo_ventilato = pno.pno_impo_ventilato_0;
									piv.piv_iva_beni_rivendita = pno.pno_iva_beni_rivendita_0;
									piv.piv_iva_altri_acquisti = pno.pno_iva_altri_acquisti_0;
									piv.piv_iva_ricavi_fatture = pno.pno_iva_ricavi_fatture_0;
									piv.piv_iva_corrispettivi = pno.pno_iva_corrispettivi_0;
									piv.piv_iva_indetraibile = pno.pno_iva_indetraibile_0;
									piv.piv_iva_ventilato = pno.pno_iva_ventilato_0;
									piv.piv_iva_split_payment = pno.pno_iva_split_payment_0;
									break;
							}
							if (piv.piv_iva != 0)
							{
								idx0++;
								cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref piv, "admin.pnotaiv1");
								cmd.ExecuteNonQuery();
							}
						}
					}

					// The related records keep only the section, date and user of the entry, so
					// those are updated here. The user is the logged-in user if there is one,
					// otherwise the user from the startup options.
					cmd.CommandText = DbUtils.QueryAdapt(@"UPDATE admin.pnotacor SET cor_sez = ?, cor_data = ?, cor_user = ?, cor_last_update = Now() " +
						@"WHERE cor_pno = ?");
					// The three related tables are kept on update, so only their section, date and
					// user are brought in line with the header.
					cmd.Parameters.Clear();
					cmd.Parameters.Add("sez", OdbcType.Int).Value = pno.pno_sez;
					cmd.Parameters.Add("data", OdbcType.Date).Value = pno.pno_data;
					cmd.Parameters.Add("user", OdbcType.VarChar).Value = DbUtils.GetUtente() != null ? DbUtils.GetUtente().ute_desc : DbUtils.GetStartupOptions().User;
					cmd.Parameters.Add("codice", OdbcType.Int).Value = pno.pno_codice;
					cmd.ExecuteNonQuery();

					// pnotacoi gets the same section, date and user as pnotacor.
					cmd.CommandText = DbUtils.QueryAdapt(@"UPDATE admin.pnotacoi SET coi_sez = ?, coi_data = ?, coi_user = ?, coi_last_update = Now() " +
						@"WHERE coi_pno = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("sez", OdbcType.Int).Value = pno.pno_sez;
					cmd.Parameters.Add("data", OdbcType.Date).Value = pno.pno_data;
					cmd.Parameters.Add("user", OdbcType.VarChar).Value = DbUtils.GetUtente() != null ? DbUtils.GetUtente().ute_desc : DbUtils.GetStartupOptions().User;
					cmd.Parameters.Add("codice", OdbcType.Int).Value = pno.pno_codice;
					cmd.ExecuteNonQuery();

					// This related table gets only the section and user, no date.
					cmd.CommandText = DbUtils.QueryAdapt(@"UPDATE admin.pnotaim1 SET pni_sez = ?, pni_user = ?, pni_last_update = Now() " +
						@"WHERE pni_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("sez", OdbcType.Int).Value = pno.pno_sez;
					cmd.Parameters.Add("user", OdbcType.VarChar).Value = DbUtils.GetUtente() != null ? DbUtils.GetUtente().ute_desc : DbUtils.GetStartupOptions().User;
					cmd.Parameters.Add("codice", OdbcType.Int).Value = pno.pno_codice;
					cmd.ExecuteNonQuery();

					// ************
					// * Reletta *
					// ************
					Reload(ref cmd, ref pno, joined);
					break;
				// Rewrite and RICREA update only the header. Rows, VAT lines and splits are not
				// rewritten here.
				case DbMessage.DB_REWRITE:
				// RICREA is in the posting list but not in the reversal list. It adds the entry's
				// amounts to the totals without taking anything out, then writes only the header.
				// Rewrite is in neither list and changes no totals.
				case DbMessage.DB_RICREA:
					// Both header-only messages build their statement with DB_UPDATE and the same
					// excluded fields as the update case.
					cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref pno, "admin.pnota1", "WHERE pno_codice = ?", ExcludeFields);
					cmd.Parameters.Add("@codice", OdbcType.Int).Value = pno.pno_codice;
					cmd.ExecuteNonQuery();
					Reload(ref cmd, ref pno, joined);
					break;
				// The child tables are deleted before the header, using the entry's code.
				case DbMessage.DB_DELETE:
					// *************
					// * Cancella *
					// *************
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.pnotaall WHERE pat_pno = ?");
					// Delete removes the child tables first and the header last, all by
					// pno_codice. The totals were already reversed above.
					cmd.Parameters.Clear();
					cmd.Parameters.Add("codice", OdbcType.Int).Value = pno.pno_codice;
					cmd.ExecuteNonQuery();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.pnotacco WHERE pco_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("codice", OdbcType.Int).Value = pno.pno_codice;
					cmd.ExecuteNonQuery();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.pnotacoi WHERE coi_pno = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("codice", OdbcType.Int).Value = pno.pno_codice;
					cmd.ExecuteNonQuery();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.pnotacor WHERE cor_pno = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("codice", OdbcType.Int).Value = pno.pno_codice;
					cmd.ExecuteNonQuery();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.pnotaim1 WHERE pni_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("codice", OdbcType.Int).Value = pno.pno_codice;
					cmd.ExecuteNonQuery();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.pnotaiv1 WHERE piv_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("codice", OdbcType.Int).Value = pno.pno_codice;
					cmd.ExecuteNonQuery();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.pnotaro2 WHERE row_codice = ?");
					cmd.Parameters.Clear();
					cmd.Parameters.Add("codice", OdbcType.Int).Value = pno.pno_codice;
					cmd.ExecuteNonQuery();
					cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.pnota1 WHERE pno_codice = ?");
					// The header is deleted last, after every table that refers to its code.
					cmd.Parameters.Clear();
					cmd.Parameters.Add("codice", OdbcType.Int).Value = pno.pno_codice;
					cmd.ExecuteNonQuery();
					break;
				case DbMessage.DB_CLEAR:
				// No write is done for this message. Only the checks above have run.
				case DbMessage.DB_RIMUOVI:
					break;
			}
		}
	}
}
