/*
 * Saves a goods-receipt document held in a RegistroCronologico (header, rows and free-text note)
 * through one shared OdbcCommand, with the work chosen by a DbMessage. Write first trims the
 * header. For messages that act on an existing document, it then reads the stored header to refuse
 * deleted or stale edits and to find out whether any header field copied into the rows has
 * changed. Next it checks that the supplier, reason code, section, operator, job and cost centre
 * all exist. When header data changed, it collects the stored rows under a write-lock clause so
 * they can be rewritten with the new values. The switch then inserts, updates, deletes or rewrites
 * header, rows and note, and the row and header-only branches recompute totals before updating and
 * reloading the header. For DB_INSERT and DB_UPDATE, a pass after the switch inserts every entry
 * of car.rows with fresh serial numbers.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// ViewModel per scambio dati RegistroCronologico app <-> backend
    /// </summary>
    public class RegistroCronologico
    {
        /// <summary>
        /// Free text of the document. For DB_INSERT, null leaves the stored note alone and a blank
        /// value deletes it. For DB_UPDATE_HEAD, both null and blank delete it.
        /// </summary>
        public string note { get; set; }

        /// <summary>
        /// Saves a goods-receipt document (header in admin.testate1, rows in admin.movimen2, notes
        /// in admin.textcar1) according to msg. The header in car is updated in place and reloaded,
        /// and car.rows is rebuilt for the row messages, so callers should read the result back
        /// from car. Checks run before any write, so a failed lookup throws before this call
        /// changes anything. All statements share cmd, which means each step must set its own
        /// CommandText and parameters.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref RegistroCronologico car, ref Object obj, bool joined = false)
        {

            // header is the object every later step reads and writes. All row copies, lookups and
            // SQL keys below take their year and number from its tes_anno and tes_num.
            CaricoMerciDb header = car.header;
            // del_list stays null unless header data changed on a message that collects stored
            // rows, so every later use checks it for null. It holds the stored rows not yet
            // accounted for. Rows the request updates or deletes are removed from it, and whatever
            // remains is rewritten with the new header values.
            List<MovimentiDb> del_list = null;
            // count_changed is set only inside the existing-document block, so it stays false for
            // DB_INSERT, and the branches that depend on it do nothing there.
            bool count_changed = false;

            // The header is trimmed first, so the change checks and lookups below work on the
            // trimmed values.
            DbUtils.Trim(ref header);

            // cau is filled only by the reason-code lookups below. Every row-building path reads
            // its cau_commessa, cau_ccosto and cau_gest_seriali flags to decide the job, the cost
            // centre and the serial data of each row.
            CauMagaDb cau = new CauMagaDb();

            // These stay -1 unless an existing header is read below. For DB_INSERT no row value
            // can match them, so only a row with job or cost centre 0 takes the header's value.
            int cms_id = -1, cc_id = -1;

            // A year of 0 means the client did not set one, so the company's working year from the
            // options is used.
            if (header.tes_anno == 0)
            {
                // The default is applied before the stored header is searched, so an existing
                // document must be sent either with its real year or under the current working
                // year.
                header.tes_anno = DbUtils.GetImpoOptions().dit_anno;
            }

            // These messages all act on a document that already exists, so the stored header is
            // read first.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_RIMUOVI
                || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE || msg == DbMessage.DB_ADD_MOV
                || msg == DbMessage.DB_UPDATE_MOV || msg == DbMessage.DB_UPDATE_HEAD || msg == DbMessage.DB_DELETE_MOV)
            {
                // headerOld is read only for comparison. Apart from its job and cost centre, which
                // are copied into cms_id and cc_id for the row rules, nothing from it is written
                // back. A row that simply followed the old header value is moved to the new one,
                // and a row with its own value keeps it.
                CaricoMerciDb headerOld = new CaricoMerciDb();

                // verifica presenza in archivio su chiave primaria
                if (!CaricoMerciDb.Search(ref cmd, header.tes_anno, header.tes_num, ref headerOld, false, false))
                {
                    // Reached when no header exists for this year and number, for example because
                    // it was deleted after the client loaded it. The call stops before any write.
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                }

                // ctrl se il record è cambiato dall'inizio dell'edit
                if (headerOld.tes_last_update != header.tes_last_update)
                {
                    // tes_last_update works as a version stamp, so the client must send back the
                    // value it loaded. If another save changed the header in between, the stamps
                    // differ and this save stops before anything is written.
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }

                // prendi ultimi dati utilizzati per la clone_row
                cms_id = headerOld.tes_cms;
                cc_id = headerOld.tes_cco;

                // count_changed becomes true when any header field that is copied into the rows
                // differs from the stored one. Only then are the stored rows collected and
                // rewritten with the new header data.
                if (header.tes_data != headerOld.tes_data)
                    count_changed = true;

                // Dates are compared with plain inequality. Each test below can only set the flag
                // and never clear it, so a single differing field is enough to rewrite the stored
                // rows.
                if (header.tes_d_fat != headerOld.tes_d_fat)
                    count_changed = true;

                if (header.tes_d_doc != headerOld.tes_d_doc)
                    count_changed = true;

                // A new supplier code still has to pass the supplier lookup further down. Setting
                // the flag writes nothing by itself.
                if (header.tes_cod_for != headerOld.tes_cod_for)
                    count_changed = true;

                // Discounts and transport are doubles, so a difference of 0.01 or less is not
                // counted as a change. For example, 10.00 against 10.004 leaves count_changed
                // false, while 10.00 against 10.02 sets it.
                if (Math.Abs(header.tes_sco - headerOld.tes_sco) > 0.01)
                    count_changed = true;

                // tes_tra uses the same 0.01 tolerance as tes_sco, so rounding noise in the
                // client's doubles does not force a rewrite of every stored row.
                if (Math.Abs(header.tes_tra - headerOld.tes_tra) > 0.01)
                    count_changed = true;

                if (header.tes_sez != headerOld.tes_sez)
                    count_changed = true;

                // A new reason code also changes which cau flags decide the job, cost-centre and
                // serial handling when the stored rows are rewritten below.
                if (header.tes_cau != headerOld.tes_cau)
                    count_changed = true;

                if (header.tes_cod_ope != headerOld.tes_cod_ope)
                    count_changed = true;

                // When the job or cost centre changes, the rewritten rows that carried the old
                // header value, kept in cms_id and cc_id, move to the new one.
                if (header.tes_cms != headerOld.tes_cms)
                    count_changed = true;

                if (header.tes_cco != headerOld.tes_cco)
                    count_changed = true;

                // String.Compare treats two nulls as equal but orders null before the empty
                // string, so null against "" counts as a change. The comparison is also
                // case-sensitive, so "a12" against "A12" sets the flag too.
                if (String.Compare(header.tes_n_fat, headerOld.tes_n_fat) != 0)
                    count_changed = true;

                if (String.Compare(header.tes_n_doc, headerOld.tes_n_doc) != 0)
                    count_changed = true;

                // Only the fields compared in this block can set count_changed.
                if (String.Compare(header.tes_gruppo, headerOld.tes_gruppo) != 0)
                    count_changed = true;
            }

            // Lookups that must all succeed before the header or its rows are written. The
            // delete-type messages skip them.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_ADD_MOV
                || msg == DbMessage.DB_UPDATE_MOV || msg == DbMessage.DB_UPDATE_HEAD)
            {
                FornitoriDb fornitoriDb = null;

                // The lookups run in a fixed order: supplier, reason code, section, operator, job,
                // cost centre. The first reference that is missing decides which RsaException the
                // caller receives.
                if (!FornitoriDb.Search(ref cmd, header.tes_cod_for, ref fornitoriDb, false, false))
                {
                    throw new RsaException(RsaException.FornitoriMsg, RsaException.FornitoriErr);
                }

                // verifica pre-esistenza causale operazione come tale
                if (header.tes_cau == 0)
                {
                    // A reason code of 0 is refused before any search, with the same error as a
                    // code that does not exist.
                    throw new RsaException(RsaException.CaumagaMsg, RsaException.CaumagaErr);
                }
                // On success cau holds the stored reason code. Its flags are then used for every
                // row this call writes.
                if (!CauMagaDb.Search(ref cmd, header.tes_cau, ref cau, false, false))
                {
                    throw new RsaException(RsaException.CaumagaMsg, RsaException.CaumagaErr);
                }
                // The reason code is accepted only when both cau_relaz_1 and cau_tipo_0 are
                // non-zero.
                if (cau.cau_relaz_1 == 0 || cau.cau_tipo_0 == 0)
                {
                    throw new RsaException(RsaException.CauCarForMsg, RsaException.CauCarForErr);
                }

                // verifica pre-esistenza sezione di magazzino
                SezioniDb sezioniDb = null;
                // The header section must exist in the sections table, otherwise the save is
                // refused with the section error.
                if (!SezioniDb.Search(ref cmd, header.tes_sez, ref sezioniDb, false))
                {
                    throw new RsaException(RsaException.SezioneMsg, RsaException.SezioneErr);
                }

                // verifica pre-esistenza operatore abbinato
                TabelleDb opeDb = null;
                // The operator is looked up by the pair tes_tab_ope and tes_cod_ope, so both
                // values together must match a stored entry.
                if (!TabelleDb.Search(ref cmd, header.tes_tab_ope, header.tes_cod_ope, ref opeDb, false))
                {
                    throw new RsaException(RsaException.OperatoreMsg, RsaException.OperatoreErr);
                }

                // verifica pre-esistenza commessa legata
                CommesseDb comDb = null;
                // The header job in tes_cms must be found here before any row can receive it
                // through the job rule.
                if (!CommesseDb.Search(ref cmd, header.tes_cms, ref comDb, false, false))
                {
                    throw new RsaException(RsaException.CommessaMsg, RsaException.CommessaErr);
                }

                // verifica pre-esistenza cen costo legato
                CenCostoDb cenDb = null;
                // The header cost centre in tes_cco goes through the same existence check as the
                // job.
                if (!CenCostoDb.Search(ref cmd, header.tes_cco, ref cenDb, false))
                {
                    throw new RsaException(RsaException.CenCostoMsg, RsaException.CenCostoErr);
                }

                // serve per clonare prezzi ecc in primis
                if ((msg == DbMessage.DB_ADD_MOV || msg == DbMessage.DB_UPDATE_MOV || msg == DbMessage.DB_UPDATE_HEAD) && count_changed)
                {
                    // The lock clause is added to the select so the collected rows stay locked
                    // until they are rewritten.
                    cmd.CommandText = DbUtils.QueryAdapt(
                        "SELECT * FROM admin.movimen2 WHERE mov_anno = ? ANd mov_num_car = ? AND mov_tipo = 0 " +
                            DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim()
                    );
                    // cmd still carries the previous lookup, so its parameters are cleared. The
                    // two keys are then bound in placeholder order, year first and document number
                    // second.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = header.tes_anno;
                    cmd.Parameters.Add("@num", OdbcType.Int).Value = header.tes_num;
                    // The open reader occupies cmd until reader.Close(), so no other statement may
                    // run on cmd while the rows are being read.
                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        MovimentiDb mov = new MovimentiDb();
                        // Each row is initialised before SqlRead fills it, so any field SqlRead
                        // leaves alone keeps the value Initialize gave it.
                        DbUtils.Initialize(ref mov, false);
                        DbUtils.SqlRead(ref reader, ref mov, MovimentiDb.GetJoinExcludeFields(), false);
                        // DB_INSERT and DB_UPDATE never reach this loop, because the enclosing
                        // condition lists only the two row messages and the header-only message.
                        if (del_list == null)
                            del_list = new List<MovimentiDb>();
                        del_list.Add(mov);
                    }
                    reader.Close();
                }
            }

            // DB_DELETE_MOV skips the full checks above, but it still needs the reason code for
            // its job, cost-centre and serial flags when leftover rows are rewritten. If nothing
            // changed, cau keeps its default values and no rows are collected.
            if (msg == DbMessage.DB_DELETE_MOV && count_changed)
            {

                // These are the same reason-code checks as in the full lookup block. They are
                // repeated because that block does not run for DB_DELETE_MOV.
                if (header.tes_cau == 0)
                {
                    throw new RsaException(RsaException.CaumagaMsg, RsaException.CaumagaErr);
                }
                if (!CauMagaDb.Search(ref cmd, header.tes_cau, ref cau, false, false))
                {
                    throw new RsaException(RsaException.CaumagaMsg, RsaException.CaumagaErr);
                }
                if (cau.cau_relaz_1 == 0 || cau.cau_tipo_0 == 0)
                {
                    throw new RsaException(RsaException.CauCarForMsg, RsaException.CauCarForErr);
                }

                // serve per clonare prezzi ecc in primis
                cmd.CommandText = DbUtils.QueryAdapt(
                        "SELECT * FROM admin.movimen2 WHERE mov_anno = ? ANd mov_num_car = ? AND mov_tipo = 0" +
                            " ORDER BY mov_anno, mov_serial, mov_row " +
                            DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim()
                    );
                // Here the rows are ordered by year, serial and row, and del_list keeps that
                // order. For this message car.rows is rebuilt only from del_list, so the response
                // follows the same order.
                cmd.Parameters.Clear();

                cmd.Parameters.Add("@anno", OdbcType.Int).Value = header.tes_anno;
                cmd.Parameters.Add("@num", OdbcType.Int).Value = header.tes_num;
                OdbcDataReader reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    MovimentiDb mov = new MovimentiDb();
                    DbUtils.Initialize(ref mov, false);
                    DbUtils.SqlRead(ref reader, ref mov, MovimentiDb.GetJoinExcludeFields(), false);
                    if (del_list == null)
                        del_list = new List<MovimentiDb>();
                    del_list.Add(mov);
                }

                // The reader is closed before the switch, which reuses cmd for every write that
                // follows.
                reader.Close();
            }

            // Each case sets its own CommandText and parameters before executing, since cmd may
            // still hold the statement of the last lookup or select.
            switch (msg)
            {
                // In this case only the header and the note are written. The rows of car.rows are
                // inserted by the pass that follows the switch.
                case DbMessage.DB_INSERT:
                    // The insert is retried with the next document number each time the driver
                    // reports a duplicate key. Any other database error is passed on
                    // to the caller.
                    while (true)
                    {
                        try
                        {
                            // The statement is rebuilt on every attempt, so the raised tes_num
                            // goes into the new statement and its parameters. No where clause is
                            // passed for the insert.
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref header, "admin.testate1", null, CaricoMerciDb.GetJoinExcludeFields());
                            cmd.ExecuteNonQuery();
                            break;
                        }
                        catch (OdbcException ex)
                        {
                            // Only duplicate-key errors lead to a retry. Any other OdbcException
                            // leaves the loop through throw, with its original stack trace.
                            if (!DbUtils.IsDupKeyErr(ex))
                                throw;

                            // Example: if number 15 is already taken, the next attempt uses 16,
                            // then 17, and so on until an insert succeeds. The loop has no attempt
                            // limit of its own.
                            header.tes_num++;
                        }
                    }

                    // A null note leaves the notes table untouched. A blank note deletes any
                    // stored note for this document.
                    if (car.note != null)
                    {
                        // IsNullOrWhiteSpace treats text made only of spaces as blank, so a note
                        // of "   " deletes the stored note rather than saving it.
                        if (!String.IsNullOrWhiteSpace(car.note))
                        {
                            TextCarDb txc = new TextCarDb();

                            DbMessage d;

                            // The search decides between updating and inserting the note row. In
                            // both cases the keys are then set from car.header before the write.
                            if (TextCarDb.Search(ref cmd, car.header.tes_anno, car.header.tes_num, ref txc, false))
                                d = DbMessage.DB_UPDATE;
                            else
                                d = DbMessage.DB_INSERT;

                            txc.txc_anno = car.header.tes_anno;
                            txc.txc_codice = car.header.tes_num;
                            // The stored size is the number of characters in the note.
                            txc.txc_bytes_size = car.note.Length;
                            txc.txc_rtf = car.note;

                            // TextCarDb.Write receives the caller's obj by reference, together
                            // with the chosen message.
                            TextCarDb.Write(ref cmd, d, ref txc, ref obj);
                        }

                        else
                        {
                            // When no note is stored for this document, the DELETE simply affects
                            // no rows.
                            cmd.CommandText = "DELETE FROM admin.textcar1 WHERE txc_anno = ? AND txc_codice = ?";
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("@anno", OdbcType.Int).Value = car.header.tes_anno;
                            cmd.Parameters.Add("@codice", OdbcType.Int).Value = car.header.tes_num;
                            cmd.ExecuteNonQuery();
                        }

                    }

                    // The header is reloaded so the caller gets the values as stored, including a
                    // number that may have been raised by the retry loop.
                    CaricoMerciDb.Reload(ref cmd, ref header, joined);

                    break;

                // DB_ADD_MOV inserts every entry of car.rows as a new row. DB_UPDATE_MOV updates
                // the entries already stored and inserts the others. Both then rewrite the
                // leftover stored rows when header data changed, and they save the totals.
                case DbMessage.DB_ADD_MOV:

                case DbMessage.DB_UPDATE_MOV:

                    int serialnr;
                    int serialrow;
                    List<CaricoTotals> ct;

                    // For a new row, the serial is one more than the highest serial of the year,
                    // and the row number is one more than the highest row of this document. For
                    // example, a year max of 41 and a document max of 3 make the first new row
                    // serial 42, row 4.
                    if (msg == DbMessage.DB_ADD_MOV)
                    {
                        // ottieni progressivo testate
                        serialnr = 1;
                        // Both counters start at 1, so adding the stored maximum gives the next
                        // free value.
                        serialrow = 1;

                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(mov_serial),0) FROM admin.movimen2 WHERE mov_anno = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@anno", OdbcType.Int).Value = header.tes_anno;
                        // COALESCE turns the empty case into 0, so the unboxing cast never meets
                        // DBNull, and a year with no rows starts at serial 1. The cast expects the
                        // driver to return an Int32 for this scalar.
                        serialnr += (int)cmd.ExecuteScalar();

                        // This maximum is taken per document (year, number and mov_tipo 0), while
                        // the serial maximum above is taken over the whole year.
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(mov_row),0) FROM admin.movimen2 WHERE mov_anno = ? ANd mov_num_car = ? AND mov_tipo = 0");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@anno", OdbcType.Int).Value = header.tes_anno;
                        cmd.Parameters.Add("@num", OdbcType.Int).Value = header.tes_num;
                        serialrow += (int)cmd.ExecuteScalar();

                        // car.rows must not be null on this path, because foreach over a null list
                        // throws before any row is written.
                        foreach (MovimentiDb item in car.rows)
                        {
                            MovimentiDb mov = item;
                            // Null entries in rows are skipped and do not use up a serial or a row
                            // number.
                            if (mov == null)
                                continue;

                            // A null article code becomes an empty string here and is then refused
                            // by the check below with the article error.
                            mov.mov_codice = (mov.mov_codice ?? string.Empty).Trim();

                            var artAnagDb = new ArtAnagDb();
                            if (string.IsNullOrWhiteSpace(mov.mov_codice))
                            {
                                throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                            }
                            // The article must exist. Its unit, VAT code, serial flag and code are
                            // used further down for this row.
                            if (!ArtAnagDb.Search(ref cmd, mov.mov_codice, ref artAnagDb, false, false))
                            {
                                throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                            }

                            // Serial, year and row number come from the counters and the header,
                            // overwriting whatever the client sent in these fields.
                            mov.mov_serial = serialnr;
                            mov.mov_anno = header.tes_anno;
                            mov.mov_row = serialrow;
                            // From here on the row copies the header's date, depot, reason,
                            // supplier, number, references, section, operator and group, so each
                            // row written matches the header it is saved under.
                            mov.mov_data = header.tes_data;

                            mov.mov_dep = header.tes_coddep;

                            mov.mov_cau = header.tes_cau;

                            // mov_rel and mov_storico are set to 1 on every row these paths insert
                            // or update.
                            mov.mov_rel = (short)1;
                            mov.mov_storico = (short)1;

                            mov.mov_cli_for = header.tes_cod_for;

                            // mov_num_car links the row to this header. The row selects in this
                            // method find rows by this field, together with mov_anno and mov_tipo
                            // 0.
                            mov.mov_num_car = header.tes_num;

                            // The lot number of each row is the document number.
                            mov.mov_partita = header.tes_num;

                            mov.mov_n_doc = header.tes_n_doc;
                            mov.mov_n_fat = header.tes_n_fat;
                            mov.mov_d_doc = header.tes_d_doc;
                            mov.mov_d_fat = header.tes_d_fat;
                            // mov_coef_mol is fixed at 1 for every row built on these paths.
                            mov.mov_coef_mol = 1;
                            mov.mov_sez = header.tes_sez;
                            mov.mov_tab_ope = header.tes_tab_ope;
                            mov.mov_cod_ope = header.tes_cod_ope;
                            mov.mov_gruppo = header.tes_gruppo;
                            // The note is rebuilt each time from the current number, as formatted
                            // by GetShowedNumDoc, and the register. A renumbered header therefore
                            // shows up on every row written afterwards.
                            mov.mov_note = String.Format("RIF. CARICO N. {0}/{1}",
                                                                          DbUtils.GetShowedNumDoc(header.tes_num),
                                                                          header.tes_registro);
                            mov.mov_tipo = (short)MovTipo.CARICO;

                            // The header discount overwrites any discount the client set on the
                            // row.
                            mov.mov_sco = header.tes_sco;

                            // The job and cost centre of a row are kept only if the reason code
                            // allows them; otherwise they are stored as 0. With the flag set, a
                            // row whose value is 0, or equal to the old header value, takes the
                            // new header value. Any other value is kept. For example, with old
                            // header job 5 and new job 7: a row with 5 becomes 7, a row with 9
                            // stays 9, and a row with 0 becomes 7.
                            int temp_cms = mov.mov_cms;
                            // The row is reset to 0 first, so it ends with 0 whenever cau_commessa
                            // is 0, whatever job it carried.
                            mov.mov_cms = 0;
                            if (cau.cau_commessa != 0)
                            {

                                if (temp_cms == 0 || temp_cms == cms_id)
                                {

                                    mov.mov_cms = header.tes_cms;
                                }
                                else
                                {
                                    mov.mov_cms = temp_cms;
                                }
                            }
                            int temp_cc = mov.mov_cco;
                            mov.mov_cco = 0;
                            // The cost centre follows the same three-way rule as the job, with
                            // cc_id as the old header value. Example: with old centre 3 and new
                            // centre 4, rows with 3 or 0 get 4, a row with 8 keeps 8, and with
                            // cau_ccosto set to 0 every row gets 0.
                            if (cau.cau_ccosto != 0)
                            {
                                if (temp_cc == 0 || temp_cc == cc_id)
                                {
                                    mov.mov_cco = header.tes_cco;
                                }
                                else
                                {
                                    mov.mov_cco = temp_cc;
                                }
                            }

                            // The unit of measure and the VAT code always come from the article,
                            // whatever the client sent.
                            mov.mov_mis = artAnagDb.ana_mis;
                            mov.mov_iva = artAnagDb.ana_iva;

                            // Recalc runs after every copied value has been set and before the
                            // write, so it works on the row in its final state.
                            MovimentiDb.Recalc(ref mov);

                            SerialParam sp = null;
                            // Serial numbers are passed on only when all of these hold: the row
                            // sends some, the article tracks them, the company options track them,
                            // and the reason code sets a handling mode.
                            if (mov.serials != null && artAnagDb.ana_gest_seriali &&
                                 DbUtils.GetImpoOptions().dit_gest_seriali &&
                                  mov.serials.Count > 0 &&
                                  cau.cau_gest_seriali != 0)
                            {


                                // sp stays null when any of the serial conditions fails, and Write
                                // then receives no serial data for this row.
                                sp = new SerialParam();
                                sp.qta = 0;
                                sp.sheet = 0;
                                sp.row = 0;
                                sp.qta = 0;
                                // The handling mode comes from the reason code, cast to short.
                                // Sheet and row stay at 0.
                                sp.gest = (short)cau.cau_gest_seriali;

                                foreach (string serial in mov.serials)
                                {

                                    // Each string becomes one SerialEdit on the row's depot and
                                    // article. Serials are trimmed, so " SN1 " is stored as "SN1",
                                    // and every entry in the list must be non-null for Trim to
                                    // work.
                                    SerialEdit se = new SerialEdit();

                                    se.dep = mov.mov_dep;
                                    se.sheet = 0;
                                    se.row = 0;
                                    se.cod_art = artAnagDb.ana_codice;
                                    se.cod_ser = serial.Trim();

                                    if (sp.arr_ser == null)
                                    {
                                        sp.arr_ser = new List<SerialEdit>();
                                    }
                                    sp.arr_ser.Add(se);
                                }
                            }
                            // The insert is followed by a reload, so mov then holds the row
                            // exactly as stored, including its serial.
                            MovimentiDb.Write(ref cmd, DbMessage.DB_INSERT, ref mov, ref sp);
                            MovimentiDb.Reload(ref cmd, ref mov, joined);

                            // The next serial follows whatever serial the row ends up with after
                            // being written and reloaded.
                            serialnr = 1 + mov.mov_serial;
                            // Row numbers simply count up. For example, three new rows after a
                            // stored maximum of 3 get rows 4, 5 and 6.
                            serialrow++;
                        }
                    }
                    else
                    {
                        // Each non-null entry is looked up by its year and serial to choose
                        // between the update path and the insert path.
                        foreach (MovimentiDb item in car.rows)
                        {
                            MovimentiDb mov = item;
                            if (mov == null)
                                continue;

                            MovimentiDb detOld = null;
                            // A row already stored under its year and serial is updated. Any other
                            // row is inserted with the serial the client sent.
                            if (MovimentiDb.Search(ref cmd, mov.mov_anno, mov.mov_serial, ref detOld, false, false))
                            {
                                // An updated row keeps the year, serial and row number the client
                                // sent. Only the fields taken from the header and from the article
                                // are replaced.
                                mov.mov_codice = (mov.mov_codice ?? string.Empty).Trim();

                                var artAnagDb = new ArtAnagDb();
                                if (string.IsNullOrWhiteSpace(mov.mov_codice))
                                {
                                    throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                                }
                                if (!ArtAnagDb.Search(ref cmd, mov.mov_codice, ref artAnagDb, false, false))
                                {
                                    throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                                }

                                mov.mov_data = header.tes_data;

                                mov.mov_dep = header.tes_coddep;

                                mov.mov_cau = header.tes_cau;

                                mov.mov_rel = (short)1;
                                mov.mov_storico = (short)1;

                                mov.mov_cli_for = header.tes_cod_for;

                                mov.mov_num_car = header.tes_num;

                                mov.mov_partita = header.tes_num;

                                mov.mov_n_doc = header.tes_n_doc;
                                mov.mov_n_fat = header.tes_n_fat;
                                mov.mov_d_doc = header.tes_d_doc;
                                mov.mov_d_fat = header.tes_d_fat;
                                mov.mov_coef_mol = 1;
                                mov.mov_sez = header.tes_sez;
                                mov.mov_tab_ope = header.tes_tab_ope;
                                mov.mov_cod_ope = header.tes_cod_ope;
                                mov.mov_gruppo = header.tes_gruppo;
                                mov.mov_note = String.Format("RIF. CARICO N. {0}/{1}",
                                                                              DbUtils.GetShowedNumDoc(header.tes_num),
                                                                              header.tes_registro);

                                mov.mov_tipo = (short)MovTipo.CARICO;
                                mov.mov_sco = header.tes_sco;

                                // The job rule compares with cms_id, the header job read before
                                // this save, so rows that carried the old header job now carry the
                                // new one.
                                int temp_cms = mov.mov_cms;
                                mov.mov_cms = 0;
                                if (cau.cau_commessa != 0)
                                {
                                    if (temp_cms == 0 || temp_cms == cms_id)
                                    {
                                        mov.mov_cms = header.tes_cms;
                                    }
                                    else
                                    {
                                        mov.mov_cms = temp_cms;
                                    }
                                }
                                int temp_cc = mov.mov_cco;
                                mov.mov_cco = 0;
                                if (cau.cau_ccosto != 0)
                                {
                                    if (temp_cc == 0 || temp_cc == cc_id)
                                    {
                                        mov.mov_cco = header.tes_cco;
                                    }
                                    else
                                    {
                                        mov.mov_cco = temp_cc;
                                    }
                                }
                                mov.mov_mis = artAnagDb.ana_mis;
                                mov.mov_iva = artAnagDb.ana_iva;

                                MovimentiDb.Recalc(ref mov);

                                // Serial data for an updated row is built exactly as for a new
                                // row, from the same four conditions.
                                SerialParam sp = null;
                                if (mov.serials != null && artAnagDb.ana_gest_seriali &&
                                    DbUtils.GetImpoOptions().dit_gest_seriali &&
                                     mov.serials.Count > 0 &&
                                     cau.cau_gest_seriali != 0)
                                {
                                    sp = new SerialParam();
                                    sp.qta = 0;
                                    sp.sheet = 0;
                                    sp.row = 0;
                                    sp.qta = 0;
                                    sp.gest = (short)cau.cau_gest_seriali;

                                    foreach (string serial in mov.serials)
                                    {

                                        SerialEdit se = new SerialEdit();

                                        se.dep = mov.mov_dep;
                                        se.sheet = 0;
                                        se.row = 0;
                                        se.cod_art = artAnagDb.ana_codice;
                                        se.cod_ser = serial.Trim();

                                        if (sp.arr_ser == null)
                                        {
                                            sp.arr_ser = new List<SerialEdit>();
                                        }
                                        sp.arr_ser.Add(se);
                                    }
                                }
                                // The update targets the stored row with this year and serial, and
                                // the reload then refreshes mov from the table.
                                MovimentiDb.Write(ref cmd, DbMessage.DB_UPDATE, ref mov, ref sp);
                                MovimentiDb.Reload(ref cmd, ref mov, joined);

                                // ctrl se elemento era nella lista di righe da cancellare
                                if (del_list != null)
                                {
                                    // Rows that the request updates are removed from del_list, so
                                    // the leftover pass does not write them a second time.
                                    foreach (MovimentiDb m in del_list)
                                    {
                                        if (m.mov_serial == mov.mov_serial && m.mov_anno == mov.mov_anno)
                                        {
                                            // The break right after Remove is required. Continuing
                                            // the foreach over a list that has just changed would
                                            // make the enumerator throw InvalidOperationException.
                                            del_list.Remove(m);
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A new row with year 0 takes the document's year.
                                if (mov.mov_anno == 0)
                                {
                                    mov.mov_anno = header.tes_anno;
                                }

                                mov.mov_codice = (mov.mov_codice ?? string.Empty).Trim();

                                // A missing or unknown article code aborts the call here. Rows
                                // handled earlier in this loop have already been written on the
                                // same command.
                                var artAnag = new ArtAnagDb();
                                if (string.IsNullOrWhiteSpace(mov.mov_codice))
                                {
                                    throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                                }
                                if (!ArtAnagDb.Search(ref cmd, mov.mov_codice, ref artAnag, false, false))
                                {
                                    throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                                }

                                mov.mov_data = header.tes_data;

                                mov.mov_dep = header.tes_coddep;

                                mov.mov_cau = header.tes_cau;

                                mov.mov_rel = (short)1;
                                mov.mov_storico = (short)1;

                                mov.mov_cli_for = header.tes_cod_for;

                                mov.mov_num_car = header.tes_num;

                                mov.mov_partita = header.tes_num;

                                mov.mov_n_doc = header.tes_n_doc;
                                mov.mov_n_fat = header.tes_n_fat;
                                mov.mov_d_doc = header.tes_d_doc;
                                mov.mov_d_fat = header.tes_d_fat;
                                mov.mov_coef_mol = 1;
                                mov.mov_sez = header.tes_sez;
                                mov.mov_tab_ope = header.tes_tab_ope;
                                mov.mov_cod_ope = header.tes_cod_ope;
                                mov.mov_gruppo = header.tes_gruppo;
                                mov.mov_note = String.Format("RIF. CARICO N. {0}/{1}",
                                                                              DbUtils.GetShowedNumDoc(header.tes_num),
                                                                              header.tes_registro);

                                mov.mov_tipo = (short)MovTipo.CARICO;
                                mov.mov_sco = header.tes_sco;

                                int temp_cms = mov.mov_cms;
                                mov.mov_cms = 0;
                                if (cau.cau_commessa != 0)
                                {
                                    if (temp_cms == 0 || temp_cms == cms_id)
                                    {
                                        mov.mov_cms = header.tes_cms;
                                    }
                                    else
                                    {
                                        mov.mov_cms = temp_cms;
                                    }
                                }
                                int temp_cc = mov.mov_cco;
                                mov.mov_cco = 0;
                                if (cau.cau_ccosto != 0)
                                {
                                    if (temp_cc == 0 || temp_cc == cc_id)
                                    {
                                        mov.mov_cco = header.tes_cco;
                                    }
                                    else
                                    {
                                        mov.mov_cco = temp_cc;
                                    }
                                }

                                mov.mov_mis = artAnag.ana_mis;
                                mov.mov_iva = artAnag.ana_iva;
                                MovimentiDb.Recalc(ref mov);

                                SerialParam sp = null;
                                if (mov.serials != null && artAnag.ana_gest_seriali &&
                                    DbUtils.GetImpoOptions().dit_gest_seriali &&
                                     mov.serials.Count > 0 &&
                                     cau.cau_gest_seriali != 0)
                                {
                                    sp = new SerialParam();
                                    sp.qta = 0;
                                    sp.sheet = 0;
                                    sp.row = 0;
                                    sp.qta = 0;
                                    sp.gest = (short)cau.cau_gest_seriali;

                                    foreach (string serial in mov.serials)
                                    {

                                        SerialEdit se = new SerialEdit();

                                        se.dep = mov.mov_dep;
                                        se.sheet = 0;
                                        se.row = 0;
                                        se.cod_art = artAnag.ana_codice;
                                        se.cod_ser = serial.Trim();

                                        if (sp.arr_ser == null)
                                        {
                                            sp.arr_ser = new List<SerialEdit>();
                                        }
                                        sp.arr_ser.Add(se);
                                    }
                                }
                                // A row that is not found is inserted with the serial and row
                                // number it arrived with, and with its own year unless that year
                                // is 0. No counter is read on this path.
                                MovimentiDb.Write(ref cmd, DbMessage.DB_INSERT, ref mov, ref sp);
                                MovimentiDb.Reload(ref cmd, ref mov, joined);
                            }
                        }
                    }

                    // elimina residui (return to stock)
                    // toglie da numerici altrimenti nn li ricalcola x difetto
                    if (count_changed)
                    {
                        // For DB_ADD_MOV every stored row is still in del_list, since new rows
                        // cannot match any of them. For DB_UPDATE_MOV only the stored rows missing
                        // from the request remain. Example: with stored serials 10, 11 and 12, a
                        // request that updates 11 leaves 10 and 12 to be rewritten.
                        if (del_list != null)
                        {
                            foreach (MovimentiDb item in del_list)
                            {
                                // Each leftover row gets the header fields, while keeping its
                                // stored serial, row number, unit, VAT code and the mov_rel,
                                // mov_storico and mov_tipo values it already had.
                                MovimentiDb mov = item;
                                if (mov == null)
                                    continue;

                                // riporta giacenza a magazzino sul non trovato in oggetti
                                ArtAnagDb artAnag = new ArtAnagDb();
                                // A leftover row whose article cannot be found aborts the save.
                                if (!ArtAnagDb.Search(ref cmd, mov.mov_codice, ref artAnag))
                                {
                                    // The two-argument Search overload is used here. A stored row
                                    // whose article no longer exists stops the save with the
                                    // not-found error.
                                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                }

                                mov.mov_data = header.tes_data;

                                mov.mov_dep = header.tes_coddep;

                                mov.mov_cau = header.tes_cau;

                                mov.mov_cli_for = header.tes_cod_for;

                                mov.mov_num_car = header.tes_num;

                                mov.mov_partita = header.tes_num;

                                mov.mov_n_doc = header.tes_n_doc;
                                mov.mov_n_fat = header.tes_n_fat;
                                mov.mov_d_doc = header.tes_d_doc;
                                mov.mov_d_fat = header.tes_d_fat;

                                mov.mov_sez = header.tes_sez;
                                mov.mov_tab_ope = header.tes_tab_ope;
                                mov.mov_cod_ope = header.tes_cod_ope;
                                mov.mov_gruppo = header.tes_gruppo;
                                mov.mov_note = String.Format("RIF. CARICO N. {0}/{1}",
                                                                              DbUtils.GetShowedNumDoc(header.tes_num),
                                                                              header.tes_registro);

                                mov.mov_sco = header.tes_sco;

                                int temp_cms = mov.mov_cms;
                                mov.mov_cms = 0;
                                if (cau.cau_commessa != 0)
                                {
                                    if (temp_cms == 0 || temp_cms == cms_id)
                                    {
                                        mov.mov_cms = header.tes_cms;
                                    }
                                    else
                                    {
                                        mov.mov_cms = temp_cms;
                                    }
                                }
                                int temp_cc = mov.mov_cco;
                                mov.mov_cco = 0;
                                if (cau.cau_ccosto != 0)
                                {
                                    if (temp_cc == 0 || temp_cc == cc_id)
                                    {
                                        mov.mov_cco = header.tes_cco;
                                    }
                                    else
                                    {
                                        mov.mov_cco = temp_cc;
                                    }
                                }

                                MovimentiDb.Recalc(ref mov);

                                SerialParam sp = null;
                                if (mov.serials != null && artAnag.ana_gest_seriali &&
                                     DbUtils.GetImpoOptions().dit_gest_seriali &&
                                      mov.serials.Count > 0 &&
                                      cau.cau_gest_seriali != 0)
                                {
                                    sp = new SerialParam();
                                    sp.qta = 0;
                                    sp.sheet = 0;
                                    sp.row = 0;
                                    sp.qta = 0;
                                    sp.gest = (short)cau.cau_gest_seriali;

                                    foreach (string serial in mov.serials)
                                    {

                                        SerialEdit se = new SerialEdit();

                                        se.dep = mov.mov_dep;
                                        se.sheet = 0;
                                        se.row = 0;
                                        se.cod_art = artAnag.ana_codice;
                                        se.cod_ser = serial.Trim();

                                        if (sp.arr_ser == null)
                                        {
                                            sp.arr_ser = new List<SerialEdit>();
                                        }
                                        sp.arr_ser.Add(se);
                                    }
                                }
                                // Leftover rows already exist in the table, so they are always
                                // written with DB_UPDATE.
                                MovimentiDb.Write(ref cmd, DbMessage.DB_UPDATE, ref mov, ref sp);
                                MovimentiDb.Reload(ref cmd, ref mov, joined);

                                // The rewritten leftover rows are added to car.rows, so the
                                // response lists every row this call touched.
                                if (car.rows == null)
                                {
                                    car.rows = new List<MovimentiDb>();
                                }

                                car.rows.Add(mov);
                            }

                            // riordinamento
                            if (car.rows != null)
                            {
                                // After the additions, the request rows come first and the
                                // leftover rows after them, so the list is sorted with
                                // MovimentiComparer to give one order.
                                MovimentiComparer comparer = new MovimentiComparer();
                                car.rows.Sort(comparer);
                            }
                        }
                    }


                    // salva contatori, testata
                    CaricoMerciDb.GetTotals(ref cmd, ref header);

                    // GetTotals fills header.totals. A copy is kept and put back after the reload
                    // below, so the header returned carries the totals GetTotals computed.
                    ct = new List<CaricoTotals>(header.totals);

                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref header, "admin.testate1",
                                                "WHERE tes_anno = ? AND tes_num = ?", CaricoMerciDb.GetJoinExcludeFields());
                    // ODBC binds ? placeholders by position, so the two key values are appended
                    // after the parameters already on cmd, matching the where clause at the end of
                    // the update.
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = header.tes_anno;
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = header.tes_num;
                    cmd.ExecuteNonQuery();

                    // The reload refreshes header with the stored values before the saved totals
                    // are restored.
                    CaricoMerciDb.Reload(ref cmd, ref header, joined);
                    header.totals = new List<CaricoTotals>(ct);
                    break;

                case DbMessage.DB_DELETE_MOV:
                    // do diretto per farlo più i fretta
                    foreach (MovimentiDb item in car.rows)
                    {
                        // Null entries are skipped. Rows that are no longer stored are skipped
                        // without an error, so deleting the same row twice has no further effect.
                        MovimentiDb mov = item;
                        if (mov == null)
                            continue;

                        MovimentiDb o = null;
                        if (MovimentiDb.Search(ref cmd, mov.mov_anno, mov.mov_serial, ref o, false, false))
                        {
                            SerialParam sp = null;
                            // The delete is issued with the row object the client sent, not with
                            // the copy that Search returned, and with no serial data.
                            MovimentiDb.Write(ref cmd, DbMessage.DB_DELETE, ref mov, ref sp);

                            // ctrl se elemento era nella lista di righe da cancellare
                            if (del_list != null)
                            {
                                foreach (MovimentiDb m in del_list)
                                {
                                    if (m.mov_anno == mov.mov_anno && m.mov_serial == mov.mov_serial)
                                    {
                                        // A deleted row is taken out of del_list so the leftover
                                        // pass does not write it back. The break again keeps the
                                        // enumerator from seeing the changed list.
                                        del_list.Remove(m);
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    // The response rows start empty. Only rows rewritten because header data
                    // changed are added back.
                    car.rows = null;
                    car.rows = new List<MovimentiDb>();

                    if (count_changed)
                    {
                        // elimina residui (return to stock)
                        // toglie da numerici altrimenti nn li ricalcola x difetto
                        if (del_list != null)
                        {
                            // Unlike the request rows, del_list entries are created by the reader
                            // loop and are never null, so no null check is made here.
                            foreach (MovimentiDb item in del_list)
                            {
                                MovimentiDb mov = item;

                                // riporta giacenza a magazzino sul non trovato in oggetti
                                ArtAnagDb artAnag = new ArtAnagDb();
                                // As in the row messages, a leftover row whose article is missing
                                // aborts the save after the deletes have already run.
                                if (!ArtAnagDb.Search(ref cmd, mov.mov_codice, ref artAnag))
                                {
                                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                }

                                mov.mov_data = header.tes_data;

                                mov.mov_dep = header.tes_coddep;

                                mov.mov_cau = header.tes_cau;

                                mov.mov_cli_for = header.tes_cod_for;

                                mov.mov_num_car = header.tes_num;

                                mov.mov_partita = header.tes_num;

                                mov.mov_n_doc = header.tes_n_doc;
                                mov.mov_n_fat = header.tes_n_fat;
                                mov.mov_d_doc = header.tes_d_doc;
                                mov.mov_d_fat = header.tes_d_fat;

                                mov.mov_sez = header.tes_sez;
                                mov.mov_tab_ope = header.tes_tab_ope;
                                mov.mov_cod_ope = header.tes_cod_ope;
                                mov.mov_gruppo = header.tes_gruppo;
                                mov.mov_note = String.Format("RIF. CARICO N. {0}/{1}",
                                                                              DbUtils.GetShowedNumDoc(header.tes_num),
                                                                              header.tes_registro);

                                // The header discount is always copied onto the row.
                                mov.mov_sco = header.tes_sco;  // mov_sco NON è AZZERABILE!

                                int temp_cms = mov.mov_cms;
                                mov.mov_cms = 0;
                                if (cau.cau_commessa != 0)
                                {
                                    if (temp_cms == 0 || temp_cms == cms_id)
                                    {
                                        mov.mov_cms = header.tes_cms;
                                    }
                                    else
                                    {
                                        mov.mov_cms = temp_cms;
                                    }
                                }
                                int temp_cc = mov.mov_cco;
                                mov.mov_cco = 0;
                                if (cau.cau_ccosto != 0)
                                {
                                    if (temp_cc == 0 || temp_cc == cc_id)
                                    {
                                        mov.mov_cco = header.tes_cco;
                                    }
                                    else
                                    {
                                        mov.mov_cco = temp_cc;
                                    }
                                }

                                MovimentiDb.Recalc(ref mov);

                                SerialParam sp = null;
                                if (mov.serials != null && artAnag.ana_gest_seriali &&
                                     DbUtils.GetImpoOptions().dit_gest_seriali &&
                                      mov.serials.Count > 0 &&
                                      cau.cau_gest_seriali != 0)
                                {
                                    sp = new SerialParam();
                                    sp.qta = 0;
                                    sp.sheet = 0;
                                    sp.row = 0;
                                    sp.qta = 0;
                                    sp.gest = (short)cau.cau_gest_seriali;

                                    foreach (string serial in mov.serials)
                                    {

                                        SerialEdit se = new SerialEdit();

                                        se.dep = mov.mov_dep;
                                        se.sheet = 0;
                                        se.row = 0;
                                        se.cod_art = artAnag.ana_codice;
                                        se.cod_ser = serial.Trim();

                                        if (sp.arr_ser == null)
                                        {
                                            sp.arr_ser = new List<SerialEdit>();
                                        }
                                        sp.arr_ser.Add(se);
                                    }
                                }
                                MovimentiDb.Write(ref cmd, DbMessage.DB_UPDATE, ref mov, ref sp);
                                MovimentiDb.Reload(ref cmd, ref mov, joined);

                                if (car.rows == null)
                                {
                                    car.rows = new List<MovimentiDb>();
                                }
                                car.rows.Add(mov);
                            }
                        }
                    }

                    // salva contatori, testata
                    CaricoMerciDb.GetTotals(ref cmd, ref header);

                    // Totals are recomputed after the deletes and the rewrites, so the header
                    // reflects only the rows that remain.
                    ct = new List<CaricoTotals>(header.totals);

                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref header, "admin.testate1",
                                                "WHERE tes_anno = ? AND tes_num = ?", CaricoMerciDb.GetJoinExcludeFields());
                    // OdbcCommand binds by position, so these parameter names do not need to match
                    // the names used by the other statements.
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = header.tes_anno;
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = header.tes_num;
                    cmd.ExecuteNonQuery();

                    CaricoMerciDb.Reload(ref cmd, ref header, joined);
                    header.totals = new List<CaricoTotals>(ct);

                    break;

                // Header-only save. If header data changed, every stored row is rewritten with the
                // new values but without serial-number data. The notes and totals are always
                // saved.
                case DbMessage.DB_UPDATE_HEAD:
                    // When nothing changed, the stored rows are left untouched and only the note,
                    // the totals and the header are written.
                    if (count_changed)
                    {
                        // elimina residui (return to stock)
                        // toglie da numerici altrimenti nn li ricalcola x difetto
                        if (del_list != null)
                        {
                            foreach (MovimentiDb item in del_list)
                            {
                                // No article lookup is made on this path, so each rewritten row
                                // keeps its stored unit of measure and VAT code.
                                MovimentiDb mov = item;

                                mov.mov_data = header.tes_data;

                                mov.mov_dep = header.tes_coddep;

                                mov.mov_cau = header.tes_cau;

                                mov.mov_cli_for = header.tes_cod_for;

                                mov.mov_num_car = header.tes_num;

                                mov.mov_partita = header.tes_num;

                                mov.mov_n_doc = header.tes_n_doc;
                                mov.mov_n_fat = header.tes_n_fat;
                                mov.mov_d_doc = header.tes_d_doc;
                                mov.mov_d_fat = header.tes_d_fat;

                                mov.mov_sez = header.tes_sez;
                                mov.mov_tab_ope = header.tes_tab_ope;
                                mov.mov_cod_ope = header.tes_cod_ope;
                                mov.mov_gruppo = header.tes_gruppo;
                                mov.mov_note = String.Format("RIF. CARICO N. {0}/{1}",
                                                                              DbUtils.GetShowedNumDoc(header.tes_num),
                                                                              header.tes_registro);

                                mov.mov_sco = header.tes_sco;

                                int temp_cms = mov.mov_cms;
                                mov.mov_cms = 0;
                                if (cau.cau_commessa != 0)
                                {
                                    if (temp_cms == 0 || temp_cms == cms_id)
                                    {
                                        mov.mov_cms = header.tes_cms;
                                    }
                                    else
                                    {
                                        mov.mov_cms = temp_cms;
                                    }
                                }
                                int temp_cc = mov.mov_cco;
                                mov.mov_cco = 0;
                                if (cau.cau_ccosto != 0)
                                {
                                    if (temp_cc == 0 || temp_cc == cc_id)
                                    {
                                        mov.mov_cco = header.tes_cco;
                                    }
                                    else
                                    {
                                        mov.mov_cco = temp_cc;
                                    }
                                }
                                MovimentiDb.Recalc(ref mov);

                                SerialParam sp = null;

                                // Write receives a null sp for every row, and the reload then
                                // refreshes mov before it is returned.
                                MovimentiDb.Write(ref cmd, DbMessage.DB_UPDATE, ref mov, ref sp);
                                MovimentiDb.Reload(ref cmd, ref mov, joined);

                                if (car.rows == null)
                                {
                                    car.rows = new List<MovimentiDb>();
                                }

                                // The rewritten rows are appended after whatever the client sent,
                                // and this path does not sort them.
                                car.rows.Add(mov);
                            }
                        }
                    }

                    // aggiornamento note
                    if (!String.IsNullOrWhiteSpace(car.note))
                    {
                        TextCarDb txc = new TextCarDb();
                        DbMessage dbm;
                        if (TextCarDb.Search(ref cmd, car.header.tes_anno, car.header.tes_num, ref txc, false))
                            dbm = DbMessage.DB_UPDATE;
                        else
                            dbm = DbMessage.DB_INSERT;

                        txc.txc_anno = car.header.tes_anno;
                        txc.txc_codice = car.header.tes_num;
                        txc.txc_bytes_size = car.note.Length;
                        txc.txc_rtf = car.note;

                        // As in the insert case, the note length is stored as its character count,
                        // and obj is passed on by reference.
                        TextCarDb.Write(ref cmd, dbm, ref txc, ref obj);
                    }
                    else
                    {
                        cmd.CommandText = "DELETE FROM admin.textcar1 WHERE txc_anno = ? AND txc_codice = ?";
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@anno", OdbcType.Int).Value = car.header.tes_anno;
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = car.header.tes_num;
                        // The delete affects no rows when no note is stored.
                        cmd.ExecuteNonQuery();
                    }


                    // salva contatori, testata
                    CaricoMerciDb.GetTotals(ref cmd, ref header);

                    // The totals are computed after the rows have been rewritten, so they reflect
                    // the new header values.
                    ct = new List<CaricoTotals>(header.totals);

                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref header, "admin.testate1",
                                                "WHERE tes_anno = ? AND tes_num = ?", CaricoMerciDb.GetJoinExcludeFields());
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = header.tes_anno;
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = header.tes_num;
                    cmd.ExecuteNonQuery();

                    CaricoMerciDb.Reload(ref cmd, ref header, joined);
                    header.totals = new List<CaricoTotals>(ct);
                    break;

                // DB_UPDATE replaces all rows: the stored rows are cleared here, and car.rows is
                // inserted again after the switch. DB_REWRITE only rewrites the header and leaves
                // the stored rows as they are.
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:

                    // cancellazione righe
                    if (msg == DbMessage.DB_UPDATE)
                    {
                        // The rows are collected in full first, because the reader must be closed
                        // before Write can use cmd.
                        List<MovimentiDb> mova = new List<MovimentiDb>();

                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.movimen2 WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 0");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@anno", OdbcType.Int).Value = header.tes_anno;
                        cmd.Parameters.Add("@num", OdbcType.Int).Value = header.tes_num;
                        // All rows are read into a list before any write, because the open reader
                        // is using cmd until it is closed.
                        OdbcDataReader reader = cmd.ExecuteReader();

                        while (reader.Read())
                        {
                            MovimentiDb mov = new MovimentiDb();
                            DbUtils.Initialize(ref mov, false);
                            DbUtils.SqlRead(ref reader, ref mov, MovimentiDb.GetJoinExcludeFields(), false);
                            mova.Add(mov);
                        }

                        reader.Close();

                        foreach (MovimentiDb item in mova)
                        {
                            MovimentiDb mov = item;
                            SerialParam sp = null;
                            // Each stored row goes through MovimentiDb.Write with DB_CLEAR and no
                            // serial data, one at a time.
                            MovimentiDb.Write(ref cmd, DbMessage.DB_CLEAR, ref mov, ref sp);
                        }
                    }

                    // aggiornamento testata
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref header, "admin.testate1",
                                                "WHERE tes_anno = ? AND tes_num = ?", CaricoMerciDb.GetJoinExcludeFields());
                    // The header statement is built with msg itself, so DB_UPDATE and DB_REWRITE
                    // each reach SqlCommand unchanged.
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = header.tes_anno;
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = header.tes_num;
                    cmd.ExecuteNonQuery();

                    // The reload comes before the row pass after the switch, so that pass copies
                    // the header values as stored.
                    CaricoMerciDb.Reload(ref cmd, ref header, joined);

                    break;

                // Rows are cleared first, then the notes, then the header, so no row or note is
                // left pointing to a header that has been removed.
                case DbMessage.DB_DELETE:

                // DB_DELETE and DB_RIMUOVI run exactly the same steps.
                case DbMessage.DB_RIMUOVI:

                    // cancellazione righe

                    List<MovimentiDb> movj = new List<MovimentiDb>();

                    cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.movimen2 WHERE mov_anno = ? ANd mov_num_car = ? AND mov_tipo = 0");
                    cmd.Parameters.Clear();

                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = header.tes_anno;
                    cmd.Parameters.Add("@num", OdbcType.Int).Value = header.tes_num;
                    // The rows are read into movj and the reader is closed before any row is
                    // cleared on the same cmd.
                    OdbcDataReader reader1 = cmd.ExecuteReader();

                    while (reader1.Read())
                    {
                        MovimentiDb mov = new MovimentiDb();
                        DbUtils.Initialize(ref mov, false);
                        DbUtils.SqlRead(ref reader1, ref mov, MovimentiDb.GetJoinExcludeFields(), false);
                        movj.Add(mov);
                    }

                    reader1.Close();

                    foreach (MovimentiDb item in movj)
                    {
                        MovimentiDb mov = item;
                        SerialParam sp = null;
                        // The rows are cleared through MovimentiDb.Write with DB_CLEAR, the same
                        // step DB_UPDATE uses before reinserting.
                        MovimentiDb.Write(ref cmd, DbMessage.DB_CLEAR, ref mov, ref sp);
                    }

                    // cancellazione note
                    cmd.CommandText = "DELETE FROM admin.textcar1 WHERE txc_anno = ? AND txc_codice = ?";
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = header.tes_anno;
                    cmd.Parameters.Add("@num", OdbcType.Int).Value = header.tes_num;
                    // The note row is removed before the header. The delete affects nothing when
                    // no note is stored.
                    cmd.ExecuteNonQuery();

                    // cancellazione testata
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.testate1 WHERE tes_anno = ? AND tes_num = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = header.tes_anno;
                    cmd.Parameters.Add("@num", OdbcType.Int).Value = header.tes_num;
                    // The header is deleted last, by its year and number.
                    cmd.ExecuteNonQuery();

                    break;

                default:
                    // Any message without a case here throws. This includes DB_CLEAR, which passes
                    // the checks above but is not handled.
                    throw new ArgumentOutOfRangeException("msg", msg, null);
            }

            // ctrl
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
            {
                // A null car.rows skips the pass, so DB_INSERT can create a header with no rows.
                // Entries are not checked for null here, so each one must be a row object.
                if (car.rows != null)
                {
                    // Serials here continue from the highest serial in the whole table, with no
                    // year filter, and row numbers restart at 1. Example: a table maximum of 120
                    // gives serials 121, 122 and so on, with rows 1, 2 and so on. For DB_UPDATE
                    // the old rows were cleared first, so the document is renumbered from row 1.
                    int serialnr = 1;

                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(mov_serial),0) FROM admin.movimen2");
                    cmd.Parameters.Clear();
                    // Convert.ToInt32 accepts whatever numeric type the driver returns for MAX,
                    // unlike the unboxing casts used in the row messages.
                    serialnr += Convert.ToInt32(cmd.ExecuteScalar());

                    int serialrow = 1;

                    // codiva
                    List<CodivaDb> codiv_list = new List<CodivaDb>();

                    foreach (MovimentiDb item in car.rows)
                    {
                        MovimentiDb mov = item;
                        // As on the other paths, a null code becomes empty, and the row is then
                        // refused with the article error.
                        mov.mov_codice = (mov.mov_codice ?? string.Empty).Trim();

                        var artAnagDb = new ArtAnagDb();
                        if (string.IsNullOrWhiteSpace(mov.mov_codice))
                        {
                            throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                        }
                        if (!ArtAnagDb.Search(ref cmd, mov.mov_codice, ref artAnagDb, false, false))
                        {
                            throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                        }

                        // VAT codes are looked up once per call and cached in codiv_list. An
                        // article with a VAT code that does not exist aborts the save.
                        CodivaDb lastCodiva = null;

                        // Example: three articles with VAT code 22 cause one CodivaDb.Search, and
                        // a fourth article with code 4 causes a second.
                        foreach (CodivaDb codiva in codiv_list)
                        {
                            if (codiva.iva_codice == artAnagDb.ana_iva)
                            {
                                lastCodiva = codiva;
                                break;
                            }
                        }

                        if (lastCodiva == null)
                        {
                            lastCodiva = new CodivaDb();
                            if (!CodivaDb.Search(ref cmd, artAnagDb.ana_iva, ref lastCodiva, false))
                            {
                                throw new RsaException(RsaException.CodivaMsg, RsaException.CodivaErr);
                            }
                            codiv_list.Add(lastCodiva);
                        }

                        // The serial and row come from the counters, while the other header fields
                        // are copied as on the row paths.
                        mov.mov_serial = serialnr;
                        mov.mov_row = serialrow;
                        mov.mov_data = header.tes_data;

                        mov.mov_dep = header.tes_coddep;

                        mov.mov_cau = header.tes_cau;

                        mov.mov_rel = (short)1;
                        mov.mov_storico = (short)1;

                        mov.mov_cli_for = header.tes_cod_for;

                        mov.mov_num_car = header.tes_num;

                        mov.mov_partita = header.tes_num;

                        mov.mov_n_doc = header.tes_n_doc;
                        mov.mov_n_fat = header.tes_n_fat;
                        mov.mov_d_doc = header.tes_d_doc;
                        mov.mov_d_fat = header.tes_d_fat;
                        mov.mov_coef_mol = 1;
                        mov.mov_sez = header.tes_sez;
                        mov.mov_tab_ope = header.tes_tab_ope;
                        mov.mov_cod_ope = header.tes_cod_ope;
                        mov.mov_gruppo = header.tes_gruppo;
                        mov.mov_note = String.Format("RIF. CARICO N. {0}/{1}",
                                                                      DbUtils.GetShowedNumDoc(header.tes_num),
                                                                      header.tes_registro);

                        mov.mov_tipo = (short)MovTipo.CARICO;

                        mov.mov_sco = header.tes_sco;

                        // Unlike the row messages, here every row takes the header's job and cost
                        // centre directly, whatever values it carried.
                        mov.mov_cms = header.tes_cms;
                        mov.mov_cco = header.tes_cco;

                        mov.mov_mis = artAnagDb.ana_mis;
                        mov.mov_iva = artAnagDb.ana_iva;

                        MovimentiDb.Recalc(ref mov);

                        SerialParam sp = null;

                        // The rows are inserted without a reload, so serialnr follows whatever
                        // serial Write leaves in mov.
                        MovimentiDb.Write(ref cmd, DbMessage.DB_INSERT, ref mov, ref sp);

                        serialnr = 1 + mov.mov_serial;
                        serialrow++;

                        // salva contatori, testata
                        CaricoMerciDb.GetTotals(ref cmd, ref header);

                        // Totals and header are saved after every row, not once at the end. With N
                        // rows the header is updated N times, and the last update carries the
                        // totals of all the rows.
                        List<CaricoTotals> ct = new List<CaricoTotals>(header.totals);

                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref header, "admin.testate1",
                                                    "WHERE tes_anno = ? AND tes_num = ?", CaricoMerciDb.GetJoinExcludeFields());
                        cmd.Parameters.Add("@anno", OdbcType.Int).Value = header.tes_anno;
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = header.tes_num;
                        cmd.ExecuteNonQuery();

                        // Each reload refreshes header, so the next row copies the values that
                        // were just stored.
                        CaricoMerciDb.Reload(ref cmd, ref header, joined);
                        header.totals = new List<CaricoTotals>(ct);
                    }
                }
            }
        }

        /// <summary>
        /// Header of the document being saved. It is replaced by the reloaded copy after a write.
        /// </summary>
        public CaricoMerciDb header { get; set; } = new CaricoMerciDb();
        /// <summary>
        /// Rows sent by the client. After a row message they also receive the rewritten rows, ready
        /// for the response.
        /// </summary>
        public List<MovimentiDb> rows { get; set; } = new List<MovimentiDb>();

    }

}
