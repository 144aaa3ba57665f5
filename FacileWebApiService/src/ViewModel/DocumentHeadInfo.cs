/*
 * Records the arrival of goods that were in transit against an existing source document (a
 * supplier order of type 9, or a type 1 or 2 document). All rows must point to the source document
 * found from the first row. Write first checks that document's status and logs a hash token of the
 * rows. It then sorts the rows into index lists: uncoded, damaged, over-delivered and
 * under-delivered. From those lists it may create an anomaly document with one row per case. Type
 * 9 then writes a goods receipt with stock movements on a per-year connection and updates the
 * order's delivered quantities, counters and status; any other type writes transfer movements and
 * clears the in-transit flag.
 */
using FacileWebApiService.Models;
using FacileWebApiService.Helpers;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net.Http;
using System.Web;
using Newtonsoft.Json;
using FacileWebApiService.Extensions;

namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// Request header for one arrival: header fields from the client, plus doc_remove and num_car,
    /// which Write fills in for the caller to read.
    /// </summary>
    public class DocumentHeadInfo
    {
        /// <summary>
        /// Register passed to the goods receipt blank on the type 9 path; it starts as an empty
        /// string rather than null.
        /// </summary>
        public string reg_arrivo { get; set; } = "";
        /// <summary>
        /// Year used to choose the connection string for the goods receipt and its movements; the
        /// source document year comes from the rows instead.
        /// </summary>
        public int anno { get; set; }
        /// <summary>
        /// On the type 9 path, 2 sends d_doc/n_doc to the receipt's document fields and 0 sends
        /// them to its invoice fields; other values fill neither.
        /// </summary>
        public short tipo { get; set; }
        public DateTime? d_doc { get; set; }
        public string n_doc { get; set; }
        /// <summary>
        /// Output flag, reset on entry; it is set true when the type 9 order has no qualifying row
        /// left short, and always on the transfer path.
        /// </summary>
        public bool doc_remove { get; set; }
        /// <summary>
        /// Arrival depot; 0 falls back to the startup option's Deposito wherever a depot is
        /// assigned.
        /// </summary>
        public int dep_arrivo { get; set; }
        /// <summary>
        /// Operator code; when non-zero it is looked up in the operator table, and the result is
        /// stamped on anomaly documents and movements.
        /// </summary>
        public int cod_ope { get; set; }
        /// <summary>
        /// Output: the number of the goods receipt created on the type 9 path, read back after its
        /// insert.
        /// </summary>
        public int num_car { get; set; }
        /// <summary>
        /// Rows of the arrival. The first row's year, type and number select the source document
        /// and the processing path for the whole batch.
        /// </summary>
        public IList<DocumentRowInfo> row_list { get; set; }
        /// <summary>
        /// Validates the arrival and writes every record it causes: token, placeholder articles,
        /// anomaly document and rows, then either receipt plus movements or transfer movements,
        /// plus updates to the source document. Work goes through the caller's cmd, except the
        /// receipt and its movements, which use a connection opened here. Errors are raised as
        /// RsaException with a message/code pair.
        /// </summary>
        public static void
        Write(ref OdbcCommand cmd, DbMessage msg, ref DocumentHeadInfo info, ref object obj, bool joined = false)
        {
            // Each list holds indices into row_list for one anomaly kind: uncoded, damaged, over
            // and under quantity. A list stays null until its first index, and later steps test
            // for null to decide whether to act; one row can appear in several lists.
            IList<int> errqta = null;
            IList<int> dejaqta = null;
            IList<int> piuqta = null;
            IList<int> menoqta = null;
            // Status to write back to the source document; it stays 0 until computed at the end of
            // either path.
            short TipoStatus = (short)0;
            // Filled only when cod_ope is non-zero; otherwise its default tab_tipo/tab_codice are
            // what gets copied onto anomaly documents and movements.
            FacileWebApiService.Models.TabelleDb residTipoTabella = (FacileWebApiService.Models.TabelleDb)new FacileWebApiService.Models.TabelleDb();
            // Reset before any checks, so the caller sees false unless one of the final paths sets
            // it.
            info.doc_remove = false;

            // Check for ROW DATA condition
            if (info.row_list == null)
            {
                // A missing row list is rejected before any database access.
                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
            }
            if (info.row_list.Count == 0)
            {
                // An empty list is rejected too; every later step reads row_list[0].
                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
            }

            // Year for new anomaly documents: the first row's year, or the configured company year
            // when that row year is 0 or already equal to it. For example, a row year of 0 gives
            // the configured year.
            int anno = (info.row_list[0].rig_anno == DbUtils.GetImpoOptions().dit_anno || info.row_list[0].rig_anno == 0 ? DbUtils.GetImpoOptions().dit_anno : info.row_list[0].rig_anno);// 30/07/2020

            //numero di documento dei buoni in transito
            FacileWebApiService.Models.FattureDb docOrigine = new FacileWebApiService.Models.FattureDb();
            // Loads the source document from the first row's key, with year 0 mapped to the
            // configured year; if it is not found, nothing has been written yet.
            if (!FacileWebApiService.Models.FattureDb.Search(ref cmd, (info.row_list[0].rig_anno == 0 ? DbUtils.GetImpoOptions().dit_anno : info.row_list[0].rig_anno), info.row_list[0].rig_tipo, info.row_list[0].rig_n_doc, ref docOrigine))
                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

            // Supplier order path: only statuses 1 and 4 are accepted. Status 4 is the one this
            // method writes after a partial delivery when fat_rag is non-zero, so further arrivals
            // on such an order are allowed.
            if (info.row_list[0].rig_tipo == (short)9) // TIPO ORD.FORNITORE
            {
                if (docOrigine.fat_status != (short)1 && docOrigine.fat_status != (short)4)
                    throw new RsaException(RsaException.StatusMsg, RsaException.StatusErr);
                // A status 4 order with fat_rag 0 is refused; for such orders this method always
                // closes the order with status 3.
                if (docOrigine.fat_status == (short)4 && docOrigine.fat_rag == 0)
                    throw new RsaException(RsaException.StatusMsg, RsaException.StatusErr);
            }
            else
            {
                // Other document types are accepted in status 1 or 3 only.
                if (docOrigine.fat_status != (short)1 && docOrigine.fat_status != (short)3)
                    throw new RsaException(RsaException.StatusMsg, RsaException.StatusErr);
            }

            // The boolean result of this lookup is not checked, so an unknown operator code does
            // not stop the arrival.
            if (info.cod_ope != 0)
                FacileWebApiService.Models.TabelleDb.Search(ref cmd, (short)TabTipo.TAB_OPE, info.cod_ope, ref residTipoTabella);

            // The token record describes this batch of rows; it is built and stored before any row
            // is validated.
            FacileWebApiService.Models.TokenDb tokenRoll = new FacileWebApiService.Models.TokenDb();

            tokenRoll.tok_codice = 1; // valore di partenza
            cmd.CommandText = DbUtils.QueryAdapt("SELECT tok_codice FROM admin.token ORDER BY tok_codice DESC", 1, 0);
            OdbcDataReader readTokRoll = cmd.ExecuteReader();
            while (readTokRoll.Read())
            {
                tokenRoll.tok_codice += readTokRoll.GetInt32(readTokRoll.GetOrdinal("tok_codice"));
            }
            readTokRoll.Close();
            // The description combines the header year, type and number, so tokens can be matched
            // to an arrival by reading them.
            tokenRoll.tok_desc = String.Format("MERCE IN TRANSITO {0}-{1}-{2}", info.anno, (int)info.tipo, info.n_doc);

            try
            {
                // The hash is computed over the whole row list; any exception is logged and
                // swallowed, which leaves tok_token unset.
                tokenRoll.tok_token = HashingHelper.CalculateUniqueHash(info.row_list);
            } catch (Exception ex) {
                // The full type, message and stack trace are logged because the error is not
                // rethrown and the arrival continues.
                Serilog.Log.Error("Generata Eccezione  non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" +
                           ex.StackTrace + "\n\n");
            }

            // The token is stored only when a hash was produced, so a hashing failure skips the
            // insert but not the arrival.
            if (!string.IsNullOrWhiteSpace(tokenRoll.tok_token))
            {
                string outMsg = "";
                FacileWebApiService.Models.TokenDb.Write(ref cmd, DbMessage.DB_ADD, ref tokenRoll, ref outMsg);
            }

            // Classification pass: it validates each row and records its index in the matching
            // anomaly lists; no anomaly rows are written here.
            for (int x = 0; x < info.row_list.Count; x++)
            {
                bool articoloNonCodificato = false;

                DocumentRowInfo xRow = info.row_list[x];
                // An article code and a description are required for every row, including those
                // with no source row.
                if (string.IsNullOrWhiteSpace(xRow.rig_art))
                    throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                // The description is required because anomaly rows copy it, and placeholder
                // articles are built from it.
                if (string.IsNullOrWhiteSpace(xRow.rig_newdes))
                    throw new RsaException(RsaException.DescNullMsg, RsaException.DescNullErr);

                // ArticoloNON CODIFICATO
                if (xRow.rig_tipo == 0 && xRow.rig_n_doc == 0)
                {
                    // A row with type 0 and number 0 has no source row and counts as uncoded; its
                    // code is looked up upper-cased and trimmed.
                    Models.ArtAnagDb anagArticol = null;
                    if (!FacileWebApiService.Models.ArtAnagDb.Search(ref cmd, xRow.rig_art.Trim().ToUpper(), ref anagArticol))
                    {
                        // An unknown code gets a placeholder article: defaults from Blank, the
                        // code, and a description marked for coding.
                        anagArticol = new Models.ArtAnagDb();
                        Models.ArtAnagDb.Blank(ref cmd, ref anagArticol);
                        anagArticol.ana_codice = xRow.rig_art.Trim().ToUpper();
                        anagArticol.ana_desc1 = "### DA CODIFICARE - ";
                        anagArticol.ana_desc1 += xRow.rig_newdes.Trim().ToUpper();
                        // The prefix takes 20 characters, so at most 107 characters of the row
                        // description survive the cut to 127.
                        if (anagArticol.ana_desc1.Length > 127)
                            anagArticol.ana_desc1 = anagArticol.ana_desc1.Substring(0, 127);
                        object anagOut = null;
                        Models.ArtAnagDb.Write(ref cmd, DbMessage.DB_INSERT, ref anagArticol, ref anagOut);
                    }

                    // Uncoded rows are kept out of the over and under checks below, since they
                    // have no ordered quantity to compare with.
                    articoloNonCodificato = true;

                    // Lazy creation keeps the list null when no row is uncoded, and the anomaly
                    // block tests for that null.
                    if (errqta == null) errqta = new List<int>();
                    errqta.Add(x);
                }

                // Per quanto danneggiato
                if (xRow.QtaDanneggiata > 0) // avendo Liste nello stesso JSON anche se non lo uso è necessario inizializzarlo a 0 !!!
                {
                    // Any positive damaged quantity marks the row; the default 0 keeps undamaged
                    // rows out.
                    if (dejaqta == null) dejaqta = new List<int>();
                    dejaqta.Add(x);
                }

                // per quanto in piu rispetto al documento di origine
                if (!articoloNonCodificato)
                    if (xRow.rig_qevasa + xRow.QtaConsegna > xRow.rig_qta)
                    {
                        // Over-delivery when already-delivered plus this delivery exceeds the row
                        // quantity. For example, 10 ordered, 6 delivered before and 5 now gives 11
                        // > 10.
                        if (piuqta == null) piuqta = new List<int>();
                        piuqta.Add(x);
                    }

                // per quanto in meno rispetto al documento di origine
                if (info.row_list[0].rig_tipo != (short)9 || (info.row_list[0].rig_tipo == (short)9 && docOrigine.fat_rag == 0))
                    if (!articoloNonCodificato)
                        if (xRow.rig_qevasa + xRow.QtaConsegna < xRow.rig_qta)
                        {
                            // Under-delivery is recorded for non-order types, or for orders with
                            // fat_rag 0. For example, 6 delivered before and 3 now against 10
                            // gives 9 < 10.
                            if (menoqta == null) menoqta = new List<int>();
                            menoqta.Add(x);
                        }
            }

            // CREAZIONE DOCUMENTO ANOMALIE
            FacileWebApiService.Models.FattureDb docAnomalie = null;
            // An anomaly document is created only when some list is non-null, and only for the
            // cases below. Types 1 and 2 always get one; type 9 gets one only when there are
            // damaged rows. Any other combination leaves docAnomalie null.
            if (errqta != null || dejaqta != null || piuqta != null || menoqta != null)
            {
                // Type 9 with damaged rows gets a document of type 14, marked as related to the
                // order through fat_rel 1; over and under lists alone create nothing for orders.
                if (info.row_list[0].rig_tipo == (short)9 && dejaqta != null)
                {
                    short xOut = 0;
                    docAnomalie = new Models.FattureDb();

                    // Blank prepares a new type 14 header for the year computed above; the fields
                    // after it copy the customer, destination, section, payment and bank from the
                    // order.
                    FacileWebApiService.Models.FattureDb.Blank(ref cmd, ref docAnomalie, 14, anno);

                    docAnomalie.fat_rel = 1; // relazionato all'ordine di origine
                    docAnomalie.fat_inte = docOrigine.fat_inte;
                    docAnomalie.fat_dest = docOrigine.fat_dest;
                    // The reference is the displayed number and register decoded from the order's
                    // stored number, in the form number/register.
                    docAnomalie.fat_prot_ord = string.Format("{0}/{1}", DbUtils.GetShowedNumDoc(docOrigine.fat_n_doc), DbUtils.GetRegistroFromStoredNumDoc(docOrigine.fat_n_doc));
                    docAnomalie.fat_d_ord = docOrigine.fat_d_doc;
                    docAnomalie.fat_sez = docOrigine.fat_sez;
                    docAnomalie.fat_pag = docOrigine.fat_pag;
                    docAnomalie.fat_ban = docOrigine.fat_ban;
                    docAnomalie.fat_tab_ope = residTipoTabella.tab_tipo;
                    docAnomalie.fat_cod_ope = residTipoTabella.tab_codice;
                    docAnomalie.fat_annotaz = string.Format("ANOMALIA ORDINE N. {0}/{1}", DbUtils.GetShowedNumDoc(docOrigine.fat_n_doc), DbUtils.GetRegistroFromStoredNumDoc(docOrigine.fat_n_doc));
                    // The insert assigns the anomaly document's key, which each anomaly row below
                    // copies as its year, type and number.
                    Models.FattureDb.Write(ref cmd, DbMessage.DB_INSERT, ref docAnomalie, ref xOut);
                }

                // Type 2 documents get a type 15 anomaly document with fat_rel 0 and a DDT
                // annotation.
                if (info.row_list[0].rig_tipo == (short)2)
                {
                    short xOut = 0;
                    docAnomalie = new Models.FattureDb();
                    Models.FattureDb.Blank(ref cmd, ref docAnomalie, 15, anno);
                    docAnomalie.fat_rel = 0;
                    docAnomalie.fat_inte = docOrigine.fat_inte;
                    docAnomalie.fat_dest = docOrigine.fat_dest;
                    docAnomalie.fat_prot_ord = string.Format("{0}/{1}", DbUtils.GetShowedNumDoc(docOrigine.fat_n_doc), DbUtils.GetRegistroFromStoredNumDoc(docOrigine.fat_n_doc));
                    docAnomalie.fat_d_ord = docOrigine.fat_d_doc;
                    docAnomalie.fat_sez = docOrigine.fat_sez;
                    docAnomalie.fat_pag = docOrigine.fat_pag;
                    docAnomalie.fat_ban = docOrigine.fat_ban;
                    docAnomalie.fat_tab_ope = residTipoTabella.tab_tipo;
                    docAnomalie.fat_cod_ope = residTipoTabella.tab_codice;
                    docAnomalie.fat_annotaz = string.Format("ANOMALIA DDT N. {0}/{1}", DbUtils.GetShowedNumDoc(docOrigine.fat_n_doc), DbUtils.GetRegistroFromStoredNumDoc(docOrigine.fat_n_doc));
                    Models.FattureDb.Write(ref cmd, DbMessage.DB_INSERT, ref docAnomalie, ref xOut);

                }

                // solo Se esiste il documento partenza creo quello di ANOMALIA
                if (info.row_list[0].rig_tipo == (short)1)
                {
                    short xOut = 0;
                    docAnomalie = new Models.FattureDb();

                    FacileWebApiService.Models.FattureDb.Blank(ref cmd, ref docAnomalie, 15, anno);
                    docAnomalie.fat_rel = 0;
                    docAnomalie.fat_inte = docOrigine.fat_inte;
                    docAnomalie.fat_dest = docOrigine.fat_dest;
                    docAnomalie.fat_prot_ord = string.Format("{0}/{1}", DbUtils.GetShowedNumDoc(docOrigine.fat_n_doc), DbUtils.GetRegistroFromStoredNumDoc(docOrigine.fat_n_doc));
                    docAnomalie.fat_d_ord = docOrigine.fat_d_doc;
                    docAnomalie.fat_sez = docOrigine.fat_sez;
                    docAnomalie.fat_pag = docOrigine.fat_pag;
                    docAnomalie.fat_ban = docOrigine.fat_ban;
                    docAnomalie.fat_tab_ope = residTipoTabella.tab_tipo;
                    docAnomalie.fat_cod_ope = residTipoTabella.tab_codice;
                    docAnomalie.fat_annotaz = string.Format("ANOMALIA BOLLA N. {0}/{1}", DbUtils.GetShowedNumDoc(docOrigine.fat_n_doc), DbUtils.GetRegistroFromStoredNumDoc(docOrigine.fat_n_doc));
                    Models.FattureDb.Write(ref cmd, DbMessage.DB_INSERT, ref docAnomalie, ref xOut);
                }
            }

            // A shared timestamp for anomaly rows. Each insert advances it by one second (for
            // example 10:00:00, then 10:00:01), so rows of one document get distinct insert date
            // and time values, which are part of the key used by FatRowDb.Search.
            DateTime dataora = DateTime.Now;
            // riga eccesso
            if (errqta != null)
            {
                // Rows for uncoded articles are written only for types 1 and 2, which always have
                // an anomaly document at this point.
                if (info.row_list[0].rig_tipo == 2 || info.row_list[0].rig_tipo == 1) //  ANOMALIE SU ARTICOLI NON CODIFICATI
                {
                    // Crea solamente se c'erano errori di codifcica
                    foreach (int i in errqta)
                    {
                        Models.SerialParam xOut = null;
                        Models.FatRowDb rowEccesso2 = new Models.FatRowDb();
                        DocumentRowInfo infoPartenzaValori = info.row_list[i]; // devo prendere i valori della partenza
                        string codArticoloPartenza = infoPartenzaValori.rig_art.Trim().ToUpper();
                        string descArticoloPartenza = infoPartenzaValori.rig_newdes.Trim().ToUpper();

                        // The row inherits the anomaly document's key assigned by its insert.
                        rowEccesso2.rig_anno = docAnomalie.fat_anno;
                        rowEccesso2.rig_tipo = docAnomalie.fat_tipo;
                        rowEccesso2.rig_n_doc = docAnomalie.fat_n_doc;
                        rowEccesso2.rig_d_ins = dataora;
                        rowEccesso2.rig_t_ins = new TimeSpan(dataora.Hour, dataora.Minute, dataora.Second);
                        // Uncoded rows carry depot 0 and an empty article code; the received code
                        // is appended to the description instead.
                        rowEccesso2.rig_dep = 0; // Se anomalia deposito deve siempre essere ZERO
                        rowEccesso2.rig_art = "";
                        rowEccesso2.rig_newdes = descArticoloPartenza + "\r\n*** MATERIALE RICEVUTO MA NON ORDINATO *** \r\n CODICE : " + codArticoloPartenza;
                        // VAT comes from the configured default code, not from the row, and the
                        // quantity is the full delivered quantity.
                        rowEccesso2.rig_iva = DbUtils.GetImpoOptions().dit_cod_iva;
                        rowEccesso2.rig_mis = infoPartenzaValori.rig_mis;
                        rowEccesso2.rig_qta = infoPartenzaValori.QtaConsegna;
                        rowEccesso2.rig_prezzo = infoPartenzaValori.rig_prezzo;
                        rowEccesso2.rig_sconto1 = infoPartenzaValori.rig_sconto1;
                        rowEccesso2.rig_sconto2 = infoPartenzaValori.rig_sconto2;
                        rowEccesso2.rig_sconto3 = infoPartenzaValori.rig_sconto3;
                        rowEccesso2.rig_sconto4 = (float)infoPartenzaValori.rig_sconto4;
                        rowEccesso2.rig_sconto5 = (float)infoPartenzaValori.rig_sconto5;
                        rowEccesso2.rig_sconto6 = (float)infoPartenzaValori.rig_sconto6;
                        rowEccesso2.rig_sconto7 = (float)infoPartenzaValori.rig_sconto7;
                        // Recalc runs after prices and all seven discounts are set, so the stored
                        // totals match them.
                        rowEccesso2.Recalc(ref cmd);
                        FacileWebApiService.Models.FatRowDb.Write(ref cmd, DbMessage.DB_INSERT, ref rowEccesso2, ref xOut);
                        dataora = dataora + new TimeSpan(0, 0, 1);
                    }
                }
            }

            // articoli da non concludere
            if (dejaqta != null && docAnomalie != null)
            {
                foreach (int i in dejaqta)
                {
                    Models.SerialParam xOut = null;
                    Models.FatRowDb rowTerminare = new Models.FatRowDb();

                    DocumentRowInfo infoNonChiuso = info.row_list[i]; // devo prendere i valori della partenza
                    string codArticoloPartenza = infoNonChiuso.rig_art.Trim().ToUpper();
                    string descArticoloPartenza = infoNonChiuso.rig_newdes.Trim().ToUpper();

                    rowTerminare.rig_anno = docAnomalie.fat_anno;
                    rowTerminare.rig_tipo = docAnomalie.fat_tipo;
                    rowTerminare.rig_n_doc = docAnomalie.fat_n_doc;
                    rowTerminare.rig_d_ins = dataora;
                    rowTerminare.rig_t_ins = new TimeSpan(dataora.Hour, dataora.Minute, dataora.Second);
                    // The depot and code depend on the row's own UncodedArt flag, not on the
                    // uncoded classification above. Flagged rows get depot 0 and have their code
                    // moved into the description.
                    rowTerminare.rig_dep = (infoNonChiuso.UncodedArt != true)
                        ? (info.dep_arrivo != 0 ? info.dep_arrivo : DbUtils.GetStartupOptions().Deposito)
                        : 0; // Se non  codificato deposito ZERO
                    rowTerminare.rig_art = (infoNonChiuso.UncodedArt != true) ? codArticoloPartenza : "";
                    rowTerminare.rig_newdes = descArticoloPartenza + "\r\n*** MATERIALE RICEVUTO DANNEGGIATO ***";
                    if (infoNonChiuso.UncodedArt == true)
                        rowTerminare.rig_newdes += String.Format("\n\nCODICE : {0}", codArticoloPartenza);
                    rowTerminare.rig_iva = infoNonChiuso.rig_iva;
                    rowTerminare.rig_mis = infoNonChiuso.rig_mis;
                    // The quantity is the damaged quantity only, not the full delivery.
                    rowTerminare.rig_qta = infoNonChiuso.QtaDanneggiata;
                    rowTerminare.rig_prezzo = infoNonChiuso.rig_prezzo;
                    rowTerminare.rig_sconto1 = infoNonChiuso.rig_sconto1;
                    rowTerminare.rig_sconto2 = infoNonChiuso.rig_sconto2;
                    rowTerminare.rig_sconto3 = infoNonChiuso.rig_sconto3;
                    rowTerminare.rig_sconto4 = (float)infoNonChiuso.rig_sconto4;
                    rowTerminare.rig_sconto5 = (float)infoNonChiuso.rig_sconto5;
                    rowTerminare.rig_sconto6 = (float)infoNonChiuso.rig_sconto6;
                    rowTerminare.rig_sconto7 = (float)infoNonChiuso.rig_sconto7;
                    rowTerminare.Recalc(ref cmd);
                    FacileWebApiService.Models.FatRowDb.Write(ref cmd, DbMessage.DB_INSERT, ref rowTerminare, ref xOut);
                    dataora = dataora + new TimeSpan(0, 0, 1);
                }
            }

            // riga piu qta
            if (piuqta != null)
            {
                // Over-quantity rows are written only for types 1 and 2; orders with an excess get
                // no anomaly row.
                if (info.row_list[0].rig_tipo == (short)2 || info.row_list[0].rig_tipo == (short)1)
                {

                    foreach (int i in piuqta)
                    {
                        Models.SerialParam xOut = null;
                        Models.FatRowDb rowPiuqta = new Models.FatRowDb();
                        DocumentRowInfo infoPiuQta = info.row_list[i]; // devo prendere i valori della partenza
                        string codArticoloPartenza = infoPiuQta.rig_art.Trim().ToUpper();
                        string descArticoloPartenza = infoPiuQta.rig_newdes.Trim().ToUpper();
                        // Excess over the row quantity. For example, (6 + 5) − 10 = 1.
                        double qtaPiu = (infoPiuQta.rig_qevasa + infoPiuQta.QtaConsegna) - infoPiuQta.rig_qta;

                        rowPiuqta.rig_anno = docAnomalie.fat_anno;
                        rowPiuqta.rig_tipo = docAnomalie.fat_tipo;
                        rowPiuqta.rig_n_doc = docAnomalie.fat_n_doc;
                        rowPiuqta.rig_d_ins = dataora;
                        rowPiuqta.rig_t_ins = new TimeSpan(dataora.Hour, dataora.Minute, dataora.Second);
                        rowPiuqta.rig_dep = (infoPiuQta.UncodedArt != true)
                            ? (info.dep_arrivo != 0 ? info.dep_arrivo : DbUtils.GetStartupOptions().Deposito)
                            : 0; // Se non  codificato deposito ZERO
                        rowPiuqta.rig_art = (infoPiuQta.UncodedArt != true) ? codArticoloPartenza : "";
                        // Rows reach this loop only for types 1 and 2, so the DOCUMENT wording
                        // below is the text these rows receive.
                        if (info.row_list[0].rig_tipo == (short)9)
                            rowPiuqta.rig_newdes = descArticoloPartenza + "\r\n*** MATERIALE RICEVUTO IN ECCESSO A QUANTO ORDINATO ***";
                        else
                            rowPiuqta.rig_newdes = descArticoloPartenza + "\r\n*** MATERIALE RICEVUTO IN ECCESSO A QUANTO PRESENTE NEL DOCUMENTO ***";
                        if (infoPiuQta.UncodedArt == true)
                            rowPiuqta.rig_newdes += String.Format("\n\nCODICE : {0}", codArticoloPartenza);
                        rowPiuqta.rig_iva = infoPiuQta.rig_iva;
                        rowPiuqta.rig_mis = infoPiuQta.rig_mis;
                        rowPiuqta.rig_qta = qtaPiu;
                        rowPiuqta.rig_prezzo = infoPiuQta.rig_prezzo;
                        rowPiuqta.rig_sconto1 = infoPiuQta.rig_sconto1;
                        rowPiuqta.rig_sconto2 = infoPiuQta.rig_sconto2;
                        rowPiuqta.rig_sconto3 = infoPiuQta.rig_sconto3;
                        rowPiuqta.rig_sconto4 = (float)infoPiuQta.rig_sconto4;
                        rowPiuqta.rig_sconto5 = (float)infoPiuQta.rig_sconto5;
                        rowPiuqta.rig_sconto6 = (float)infoPiuQta.rig_sconto6;
                        rowPiuqta.rig_sconto7 = (float)infoPiuQta.rig_sconto7;
                        rowPiuqta.Recalc(ref cmd);
                        FacileWebApiService.Models.FatRowDb.Write(ref cmd, DbMessage.DB_INSERT, ref rowPiuqta, ref xOut);
                        dataora = dataora + new TimeSpan(0, 0, 1);
                    }
                }
            }

            // riga meno qta
            if (menoqta != null)
            {
                // Under-quantity rows are likewise limited to types 1 and 2.
                if (info.row_list[0].rig_tipo == (short)2 || info.row_list[0].rig_tipo == (short)1)
                {

                    foreach (int i in menoqta)
                    {
                        Models.SerialParam xOut = null;
                        Models.FatRowDb rowMenoqta = new Models.FatRowDb();
                        DocumentRowInfo infoMenoQta = info.row_list[i]; // devo prendere i valori della partenza
                        string codArticoloPartenza = infoMenoQta.rig_art.Trim().ToUpper();
                        string descArticoloPartenza = infoMenoQta.rig_newdes.Trim().ToUpper();
                        // The same formula as the excess, so the value is negative here. For
                        // example, (6 + 3) − 10 = −1.
                        double qtaMeno = (infoMenoQta.rig_qevasa + infoMenoQta.QtaConsegna) - infoMenoQta.rig_qta;


                        rowMenoqta.rig_anno = docAnomalie.fat_anno;
                        rowMenoqta.rig_tipo = docAnomalie.fat_tipo;
                        rowMenoqta.rig_n_doc = docAnomalie.fat_n_doc;
                        rowMenoqta.rig_d_ins = dataora;
                        rowMenoqta.rig_t_ins = new TimeSpan(dataora.Hour, dataora.Minute, dataora.Second);
                        rowMenoqta.rig_dep = (infoMenoQta.UncodedArt != true)
                            ? (info.dep_arrivo != 0 ? info.dep_arrivo : DbUtils.GetStartupOptions().Deposito)
                            : 0; // Se non  codificato deposito ZERO
                        rowMenoqta.rig_art = (infoMenoQta.UncodedArt != true) ? codArticoloPartenza : "";
                        if (info.row_list[0].rig_tipo == (short)9)
                            rowMenoqta.rig_newdes = descArticoloPartenza + "\r\n*** MATERIALE RICEVUTO IN DIFETTO A QUANTO ORDINATO ***";
                        else
                            rowMenoqta.rig_newdes = descArticoloPartenza + "\r\n*** MATERIALE RICEVUTO IN DIFETTO A QUANTO PRESENTE NEL DOCUMENTO ***";
                        if (infoMenoQta.UncodedArt == true)
                            rowMenoqta.rig_newdes += String.Format("\n\nCODICE : {0}", codArticoloPartenza);
                        rowMenoqta.rig_iva = infoMenoQta.rig_iva;
                        rowMenoqta.rig_mis = infoMenoQta.rig_mis;
                        rowMenoqta.rig_qta = qtaMeno;
                        rowMenoqta.rig_prezzo = infoMenoQta.rig_prezzo;
                        rowMenoqta.rig_sconto1 = infoMenoQta.rig_sconto1;
                        rowMenoqta.rig_sconto2 = infoMenoQta.rig_sconto2;
                        rowMenoqta.rig_sconto3 = infoMenoQta.rig_sconto3;
                        rowMenoqta.rig_sconto4 = (float)infoMenoQta.rig_sconto4;
                        rowMenoqta.rig_sconto5 = (float)infoMenoQta.rig_sconto5;
                        rowMenoqta.rig_sconto6 = (float)infoMenoQta.rig_sconto6;
                        rowMenoqta.rig_sconto7 = (float)infoMenoQta.rig_sconto7;
                        rowMenoqta.Recalc(ref cmd);
                        FacileWebApiService.Models.FatRowDb.Write(ref cmd, DbMessage.DB_INSERT, ref rowMenoqta, ref xOut);
                        dataora = dataora + new TimeSpan(0, 0, 1);
                    }
                }
            }

            // TRATTAMENTO DOCUMENTI COLLEGATI
            if (info.row_list[0].rig_tipo == (short)9)
            {
                // The header year, not the row year, selects the database for the goods receipt
                // and its movements.
                int anno9 = info.anno;

                // The receipt is written on this connection, while order rows, counters and the
                // order status are updated through the caller's cmd.
                using (OdbcConnection conn9 = new OdbcConnection(DbUtils.GetConnectionString(anno9)))
                {

                    conn9.Open();

                    OdbcCommand cmd9 = new OdbcCommand();
                    cmd9.Connection = conn9;

                    // CARICO MERCI
                    FacileWebApiService.Models.CaricoMerciDb caricoTestata = new Models.CaricoMerciDb();
                    // Blank prepares a new receipt in the register given by reg_arrivo for that
                    // year.
                    Models.CaricoMerciDb.Blank(ref cmd9, ref caricoTestata, info.reg_arrivo, anno9);
                    caricoTestata.tes_data = DateTime.Now;

                    // vengono verificati e controllati a monte
                    caricoTestata.tes_cod_for = docOrigine.fat_inte;
                    caricoTestata.tes_sez = docOrigine.fat_sez;

                    // The receipt depot is the arrival depot, or the startup default when 0; every
                    // movement copies it.
                    caricoTestata.tes_coddep = info.dep_arrivo != 0 ? info.dep_arrivo : DbUtils.GetStartupOptions().Deposito;
                    // TipoStatus is still 0 at this point; the order's final status is only
                    // computed after its rows are updated.
                    caricoTestata.tes_stato = TipoStatus;
                    caricoTestata.tes_tab_ope = residTipoTabella.tab_tipo; // usato lato Oracle
                    caricoTestata.tes_cod_ope = residTipoTabella.tab_codice; // usato lato Oracle

                    if (info.row_list[0].rig_tipo == (short)2)
                    {
                        caricoTestata.tes_d_doc = docOrigine.fat_d_doc;
                        caricoTestata.tes_n_doc = String.Format("{0}/{1}", Helpers.DbUtils.GetShowedNumDoc(docOrigine.fat_n_doc), Helpers.DbUtils.GetRegistroFromStoredNumDoc(docOrigine.fat_n_doc));
                    }
                    else if (info.row_list[0].rig_tipo == (short)9)
                    {
                        // The order reference goes into the order fields; the supplier's own
                        // delivery note or invoice number from the header goes into the document
                        // or invoice fields chosen by header tipo.
                        caricoTestata.tes_d_ofo = docOrigine.fat_d_doc;
                        caricoTestata.tes_n_ofo = String.Format("{0}/{1}", Helpers.DbUtils.GetShowedNumDoc(docOrigine.fat_n_doc), Helpers.DbUtils.GetRegistroFromStoredNumDoc(docOrigine.fat_n_doc));
                        if (info.tipo == (short)2)
                        {
                            caricoTestata.tes_d_doc = info.d_doc;
                            caricoTestata.tes_n_doc = info.n_doc;
                        }

                        if (info.tipo == (short)0)
                        {
                            caricoTestata.tes_d_fat = info.d_doc;
                            caricoTestata.tes_n_fat = info.n_doc;
                        }
                        caricoTestata.tes_cau = DbUtils.GetImpoOptions().dit_mag_acquisti;
                    }
                    if (caricoTestata.tes_n_doc != "" || caricoTestata.tes_n_fat != "")
                    {
                        caricoTestata.tes_cau = DbUtils.GetImpoOptions().dit_mag_acquisti;
                    }
                    object xN9 = null;
                    // After the insert, tes_num holds the receipt number; it is returned through
                    // num_car and referenced by each movement.
                    Models.CaricoMerciDb.Write(ref cmd9, DbMessage.DB_INSERT, ref caricoTestata, ref xN9);
                    info.num_car = caricoTestata.tes_num; // numero carico

                    // Movement row numbers start at 1 and count only the rows that actually
                    // produce a movement.
                    int rowMov = 0;
                    for (int x = 0; x < info.row_list.Count; x++)
                    {
                        DocumentRowInfo infoCarRow = info.row_list[x];
                        // Only rows with a positive delivered quantity that are not flagged
                        // UncodedArt move stock.
                        if (infoCarRow.QtaConsegna > 0 && infoCarRow.UncodedArt != true) // Se neanche codificato non si deve spostare niente
                        {
                            Models.ArtAnagDb artSearch = new Models.ArtAnagDb();
                            Models.CodivaDb codivaSearch = new Models.CodivaDb();
                            string codArticolo = infoCarRow.rig_art.Trim().ToUpper();

                            // The article must exist in the receipt's database; the error names
                            // the code, but the receipt header has already been inserted by then.
                            if (!Models.ArtAnagDb.Search(ref cmd9, codArticolo, ref artSearch))
                                throw new RsaException(RsaException.NotFoundMsg + "(Codice : " + codArticolo + ")", RsaException.NotFoundErr);
                            // The article's VAT code must also exist, because its type and rate
                            // drive the gross-up below.
                            if (!Models.CodivaDb.Search(ref cmd9, artSearch.ana_iva, ref codivaSearch))
                                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

                            Models.MovimentiDb movimento = new Models.MovimentiDb();
                            Models.MovimentiDb.Blank(ref cmd9, ref movimento, true, 0);

                            movimento.mov_anno = caricoTestata.tes_anno;
                            movimento.mov_data = caricoTestata.tes_data;
                            movimento.mov_dep = caricoTestata.tes_coddep;
                            movimento.mov_cau = caricoTestata.tes_cau;
                            movimento.mov_mis = artSearch.ana_mis;
                            movimento.mov_rel = (short)1;
                            movimento.mov_storico = (short)1;
                            movimento.mov_cli_for = caricoTestata.tes_cod_for;
                            movimento.mov_codice = codArticolo;
                            movimento.mov_n_doc = caricoTestata.tes_n_doc;
                            movimento.mov_n_fat = caricoTestata.tes_n_fat;
                            movimento.mov_d_doc = caricoTestata.tes_d_doc;
                            movimento.mov_d_fat = caricoTestata.tes_d_fat;
                            movimento.mov_coef_mol = 1;
                            movimento.mov_quantita = infoCarRow.QtaConsegna;
                            movimento.mov_pimp = infoCarRow.rig_prezzo;
                            movimento.mov_prezzo = infoCarRow.rig_prezzo;
                            movimento.mov_colli = 0;
                            movimento.mov_sco_mer = infoCarRow.rig_scomerce;
                            movimento.mov_sco_val = infoCarRow.rig_scovalore;
                            movimento.mov_sez = caricoTestata.tes_sez;
                            movimento.mov_iva = infoCarRow.rig_iva;
                            movimento.mov_tab_ope = caricoTestata.tes_tab_ope;
                            movimento.mov_cod_ope = caricoTestata.tes_cod_ope;
                            movimento.mov_gruppo = caricoTestata.tes_gruppo;  // tipo di documento CM o CT
                            // For articles priced with VAT included and a VAT code of type 1, on
                            // receipts with tes_oroold 0, price, expenses and value discount are
                            // multiplied by (1 + rate/100).
                            if (artSearch.ana_iva_inclusa == 1 && codivaSearch.iva_tip == 1 && caricoTestata.tes_oroold == 0)
                            {
                                int dec = 4;
                                // Rounding uses 4 decimals, or 2 when the configured year is below
                                // 2002.
                                if (DbUtils.GetImpoOptions().dit_anno < 2002) dec = 2;
                                movimento.mov_prezzo = Math.Round(movimento.mov_prezzo * (1 + (codivaSearch.iva_aliq / 100)), dec, MidpointRounding.AwayFromZero);
                                movimento.mov_spese = Math.Round(movimento.mov_spese * (1 + (codivaSearch.iva_aliq / 100)), dec, MidpointRounding.AwayFromZero);
                                movimento.mov_sco_val = Math.Round(movimento.mov_sco_val * (1 + (codivaSearch.iva_aliq / 100)), dec, MidpointRounding.AwayFromZero);
                            }
                            movimento.mov_note = String.Format("RIF. CARICO N. {0}/{1}", Helpers.DbUtils.GetShowedNumDoc(caricoTestata.tes_num), caricoTestata.tes_registro);
                            movimento.mov_tipo = (short)0;
                            movimento.mov_sco = caricoTestata.tes_sco;
                            movimento.mov_sco1 = infoCarRow.rig_sconto1;
                            movimento.mov_sco2 = (float)infoCarRow.rig_sconto2;
                            movimento.mov_sco3 = (float)infoCarRow.rig_sconto3;
                            movimento.mov_sco4 = (float)infoCarRow.rig_sconto4;
                            movimento.mov_sco5 = (float)infoCarRow.rig_sconto5;
                            movimento.mov_sco6 = (float)infoCarRow.rig_sconto6;
                            movimento.mov_sco7 = (float)infoCarRow.rig_sconto7;
                            // When the receipt carries a non-zero tes_tra percentage, a per-unit
                            // charge is derived. The price is reduced by the header discount and
                            // then by each of the seven row discounts, with rounding at every
                            // step. For example, price 100 with discounts of 10 and 10 gives 90
                            // and then 81; a tes_tra of 5 gives 4.05, and 2 units give expenses of
                            // 8.1.
                            if (!caricoTestata.tes_tra.TestIfZero(2))
                            {
                                short numdecper = 2;
                                if (DbUtils.GetImpoOptions().dit_anno < 2002) numdecper = 0;
                                double prq = Math.Round(movimento.mov_prezzo - (movimento.mov_prezzo * movimento.mov_sco / 100), numdecper + 2, MidpointRounding.AwayFromZero);
                                prq = Math.Round(prq - (prq * movimento.mov_sco1 / 100), numdecper + 2, MidpointRounding.AwayFromZero);
                                prq = Math.Round(prq - (prq * movimento.mov_sco2 / 100), numdecper + 2, MidpointRounding.AwayFromZero);
                                prq = Math.Round(prq - (prq * movimento.mov_sco3 / 100), numdecper + 2, MidpointRounding.AwayFromZero);
                                prq = Math.Round(prq - (prq * movimento.mov_sco4 / 100), numdecper + 2, MidpointRounding.AwayFromZero);
                                prq = Math.Round(prq - (prq * movimento.mov_sco5 / 100), numdecper + 2, MidpointRounding.AwayFromZero);
                                prq = Math.Round(prq - (prq * movimento.mov_sco6 / 100), numdecper + 2, MidpointRounding.AwayFromZero);
                                prq = Math.Round(prq - (prq * movimento.mov_sco7 / 100), numdecper + 2, MidpointRounding.AwayFromZero);
                                prq = Math.Round(prq * (caricoTestata.tes_tra / 100), numdecper + 2, MidpointRounding.AwayFromZero);
                                movimento.mov_spese = prq * infoCarRow.QtaConsegna;
                            }
                            // The receipt number serves as both the receipt link and the lot
                            // number of the movement.
                            movimento.mov_num_car = caricoTestata.tes_num;
                            movimento.mov_partita = caricoTestata.tes_num;
                            movimento.mov_row = ++rowMov;
                            Models.SerialParam xMov = null;
                            Models.MovimentiDb.Write(ref cmd9, DbMessage.DB_INSERT, ref movimento, ref xMov);
                        }
                    }

                    // The receipt connection is closed here; the following updates go through cmd.
                    conn9.Close();


                    // aggiorno documenti partenza e qta consegnate
                    // nel caso siano merci fatturabili faccio vedere che il carico viene chiuso solo quando arrivano le fatture in ERP
                    info.doc_remove = true;
                    // Only rows tied to an order row with full insert date and time and not
                    // flagged uncoded are updated, since those fields form the order row's key.
                    for (int i = 0; i < info.row_list.Count; i++)
                        if (info.row_list[i].rig_n_doc != 0 && info.row_list[i].rig_tipo == (short)9) // verifica solo ORF
                            if (info.row_list[i].rig_d_ins.HasValue)
                                if (info.row_list[i].rig_t_ins.HasValue && info.row_list[i].UncodedArt != true)
                                {
                                    // For example, 6 delivered before plus 3 now against 10 keeps
                                    // the order open.
                                    if (info.row_list[i].QtaConsegna + info.row_list[i].rig_qevasa < info.row_list[i].rig_qta)
                                        info.doc_remove = false;

                                    // Deliveries of effectively zero quantity leave the order row
                                    // and counters untouched.
                                    if (Math.Abs(info.row_list[i].QtaConsegna) >= 0.000001)
                                    {
                                        FacileWebApiService.Models.FatRowDb rowOrder = new Models.FatRowDb();
                                        Models.SerialParam xOut = null;
                                        // The order row must exist; a row year of 0 maps to the
                                        // configured year, as elsewhere.
                                        if (!Models.FatRowDb.Search(ref cmd, info.row_list[i].rig_anno != 0 ? info.row_list[i].rig_anno : DbUtils.GetImpoOptions().dit_anno, info.row_list[i].rig_tipo, info.row_list[i].rig_n_doc, info.row_list[i].rig_d_ins, info.row_list[i].rig_t_ins, ref rowOrder))
                                            throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                        // The previous delivered quantity is kept for the counter
                                        // calculation before the delivery is added and the row is
                                        // rewritten.
                                        double oldQtaConsegnata = rowOrder.rig_qevasa;
                                        rowOrder.rig_qevasa += info.row_list[i].QtaConsegna;
                                        FacileWebApiService.Models.FatRowDb.Write(ref cmd, DbMessage.DB_REWRITE, ref rowOrder, ref xOut);

                                        // aggiorno ordinato su anagrafica fornitore
                                        if (rowOrder.rig_dep != 0 && !string.IsNullOrWhiteSpace(rowOrder.rig_art))
                                        {
                                            // The per-article counter is keyed by article, depot,
                                            // year and order section; a missing counter is
                                            // inserted first so the update below has a record to
                                            // change.
                                            Models.ArtCounterDb artCounter = new Models.ArtCounterDb();
                                            object counterOut = null;
                                            if (!Models.ArtCounterDb.Search(ref cmd, rowOrder.rig_art, rowOrder.rig_dep, rowOrder.rig_anno != 0 ? rowOrder.rig_anno : DbUtils.GetImpoOptions().dit_anno, docOrigine.fat_sez, 0, 0, ref artCounter))
                                            {
                                                artCounter.aco_codice = rowOrder.rig_art;
                                                artCounter.aco_dep = rowOrder.rig_dep;
                                                artCounter.aco_anno = rowOrder.rig_anno != 0 ? rowOrder.rig_anno : DbUtils.GetImpoOptions().dit_anno;
                                                artCounter.aco_sez = docOrigine.fat_sez;
                                                artCounter.aco_idxtag = 0;
                                                artCounter.aco_col = 0;
                                                Models.ArtCounterDb.Write(ref cmd, DbMessage.DB_INSERT, ref artCounter, ref counterOut);
                                            }

                                            // Amount released from the ordered-from-supplier
                                            // counter: capped at the row quantity, with the
                                            // previous delivery subtracted. For example, 6 + 5 =
                                            // 11, capped to 10, less 6, releases 4.
                                            double qtaDaScaricare = oldQtaConsegnata + info.row_list[i].QtaConsegna;
                                            if (docOrigine.fat_rag == 0)
                                            {
                                                // For fat_rag 0 the whole remaining quantity is
                                                // released. For example, 6 before and 2 now against
                                                // 10 releases 10 − 6 = 4, not 2.
                                                qtaDaScaricare = rowOrder.rig_qta;
                                            }

                                            if (qtaDaScaricare > rowOrder.rig_qta)
                                                qtaDaScaricare = rowOrder.rig_qta;

                                            qtaDaScaricare -= oldQtaConsegnata;
                                            // Rows already delivered beyond their quantity release
                                            // nothing, rather than raising the counter.
                                            if (qtaDaScaricare < 0)
                                                qtaDaScaricare = 0;

                                            artCounter.aco_qta_ord_for -= qtaDaScaricare;
                                            Models.ArtCounterDb.Write(ref cmd, DbMessage.DB_UPDATE, ref artCounter, ref counterOut);
                                        }
                                    }
                                }

                    // The order becomes status 3 when nothing is left short or fat_rag is 0,
                    // otherwise status 4, the status the opening check accepts for later arrivals.
                    if (info.doc_remove || docOrigine.fat_rag == 0)
                        TipoStatus = 3;
                    else
                        TipoStatus = 4;
                    // aggiorno lo stato di quello di origine
                    if (TipoStatus != docOrigine.fat_status)
                    {
                        // The order is rewritten only when the status actually changes, with
                        // TipoStatus passed to the rewrite.
                        Models.FattureDb.Write(ref cmd, DbMessage.DB_REWRITE, ref docOrigine, ref TipoStatus);
                    }
                }
            }
            else
            {
                // uscita per buono in trasfernimento
                Models.CauMagaDb causale = new Models.CauMagaDb();
                // Transfer path: the movement cause comes from the source document's stock cause,
                // which must exist.
                if (!Models.CauMagaDb.Search(ref cmd, docOrigine.fat_mag, ref causale))
                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

                // As on the order path, row numbers count only the movements actually written.
                int indexrMov = 0;
                for (int x = 0; x < info.row_list.Count; x++)
                {
                    DocumentRowInfo infoCarRow = info.row_list[x];
                    // Same filter as the receipt path: positive delivery and not flagged uncoded.
                    if (infoCarRow.QtaConsegna > 0 && infoCarRow.UncodedArt != true) // Se non codificato non spostare nulla
                    {
                        Models.ArtAnagDb artSearch = new Models.ArtAnagDb();
                        Models.CodivaDb codivaSearch = new Models.CodivaDb();
                        string codArticolo = infoCarRow.rig_art.Trim().ToUpper();
                        if (!Models.ArtAnagDb.Search(ref cmd, codArticolo, ref artSearch))
                            throw new RsaException(RsaException.NotFoundMsg + "(Codice : " + codArticolo + ")", RsaException.NotFoundErr);
                        if (!Models.CodivaDb.Search(ref cmd, artSearch.ana_iva, ref codivaSearch))
                            throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

                        Models.MovimentiDb movimento = new Models.MovimentiDb();
                        // Movements go through the caller's cmd, using the year computed from the
                        // first row.
                        Models.MovimentiDb.Blank(ref cmd, ref movimento, true, anno);

                        movimento.mov_data = DateTime.Now;
                        // Stock is moved into the arrival depot, or the startup default when it is
                        // 0.
                        movimento.mov_dep = info.dep_arrivo != 0 ? info.dep_arrivo : DbUtils.GetStartupOptions().Deposito;
                        movimento.mov_cau = causale.cau_mov;
                        movimento.mov_mis = artSearch.ana_mis;
                        movimento.mov_rel = (short)0;
                        movimento.mov_storico = (short)1;
                        movimento.mov_cli_for = docOrigine.fat_inte;
                        movimento.mov_codice = codArticolo;
                        // The reference uses the document's own register field, not the register
                        // decoded from the stored number used elsewhere.
                        movimento.mov_n_doc = String.Format("{0}/{1}", Helpers.DbUtils.GetShowedNumDoc(docOrigine.fat_n_doc), docOrigine.fat_registro);
                        movimento.mov_n_fat = "";
                        movimento.mov_d_doc = docOrigine.fat_d_doc;
                        movimento.mov_d_fat = null;
                        movimento.mov_coef_mol = 1;
                        movimento.mov_quantita = infoCarRow.QtaConsegna;
                        movimento.mov_pimp = infoCarRow.rig_prezzo;
                        movimento.mov_prezzo = infoCarRow.rig_prezzo;
                        movimento.mov_colli = 0;
                        movimento.mov_sco_mer = infoCarRow.rig_scomerce;
                        movimento.mov_sco_val = infoCarRow.rig_scovalore;
                        movimento.mov_sez = docOrigine.fat_sez;
                        // VAT comes from the article record here, unlike the order path, which
                        // takes it from the row.
                        movimento.mov_iva = artSearch.ana_iva;
                        movimento.mov_tab_ope = residTipoTabella.tab_tipo; // usato lato Oracle
                        movimento.mov_cod_ope = residTipoTabella.tab_codice; // usato lato Oracle
                        movimento.mov_tip_doc = docOrigine.fat_tipo;
                        movimento.mov_cod_doc = docOrigine.fat_n_doc;
                        // The note records the source depot of the transfer.
                        movimento.mov_note = String.Format("PROVIENE DAL DEPOSITO {0}", docOrigine.fat_dep_origine);
                        movimento.mov_tipo = (short)0;
                        movimento.mov_sco = docOrigine.fat_sconto;
                        movimento.mov_sco1 = infoCarRow.rig_sconto1;
                        movimento.mov_sco2 = (float)infoCarRow.rig_sconto2;
                        movimento.mov_sco3 = (float)infoCarRow.rig_sconto3;
                        movimento.mov_sco4 = (float)infoCarRow.rig_sconto4;
                        movimento.mov_sco5 = (float)infoCarRow.rig_sconto5;
                        movimento.mov_sco6 = (float)infoCarRow.rig_sconto6;
                        movimento.mov_sco7 = (float)infoCarRow.rig_sconto7;
                        movimento.mov_row = ++indexrMov;
                        movimento.mov_tip_doc = docOrigine.fat_tipo;
                        movimento.mov_cod_doc = docOrigine.fat_n_doc;
                        Models.SerialParam xMov = null;
                        Models.MovimentiDb.Write(ref cmd, DbMessage.DB_INSERT, ref movimento, ref xMov);
                    }
                }

                // The source document keeps its current status; only the in-transit flag and the
                // timestamp change.
                TipoStatus = docOrigine.fat_status;
                docOrigine.fat_in_transito = false;
                docOrigine.fat_invio_hub_pa = DateTime.Now;
                // Rewritten unconditionally, and doc_remove is always true on this path, whatever
                // the delivered quantities.
                FacileWebApiService.Models.FattureDb.Write(ref cmd, DbMessage.DB_REWRITE, ref docOrigine, ref TipoStatus);
                info.doc_remove = true;
            }
        }
    }
}
