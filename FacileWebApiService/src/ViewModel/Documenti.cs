/*
 * Stores a document made of a header, an optional customer, rows and integrations through a shared
 * ODBC command, using FattureDb, FatRowDb, ClientiDb and related record helpers. Write adds a new
 * document. It validates year, register, status and type, then creates or updates the customer and
 * moves referenced source documents of types 7 and 9 in the current or previous year's database.
 * It then fills defaults, takes the next free number in the register's range, inserts header,
 * integrations and rows, and finally recalculates and applies the requested status. WriteSync
 * replaces a stored document with the same year, type and number by stepping the old one back to
 * status 0, clearing it, reinserting the new one and replaying its status. In both methods the
 * header is first inserted at status 0, and statuses change only through FattureDb.Write updates,
 * usually each followed by a reload.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// Holds one document as a header that always exists, plus a customer, rows and integrations
    /// that may be null. Both static methods take the document by reference and leave it holding
    /// what was stored, such as the reloaded header with its assigned number.
    /// </summary>
    public class Documenti
    {
        /// <summary>
        /// Metodo statico che sostituisce il documento salvato in database
        /// con il documento passato come parametro (doc)
        /// </summary>
        public static void WriteSync(ref OdbcCommand cmd, DbMessage msg, ref Documenti doc, ref object obj, bool joined = false)
        {
            // val is passed by reference to FattureDb.Write as the status code to apply. This
            // method uses 0, 1, 2, 3 and 4, as labelled where each is assigned.
            short val;
            // The incoming status is saved here because the header's status is forced to 0 before
            // insertion and is later overwritten by reloads. The saved value alone chooses which
            // transitions are replayed at the end.
            short fat_status = doc.header.fat_status;
            var preDoc = new FattureDb();
            // Cleared so that a document with no stored copy carries no sync time. When a stored
            // copy exists, its sync time is carried over just below.
            doc.header.fat_sync_time = null;

            // Looks for a stored document with the same year, type and number. When one is found,
            // preDoc is filled with it.
            if (FattureDb.Search(ref cmd, doc.header.fat_anno,doc.header.fat_tipo, doc.header.fat_n_doc, ref preDoc))
            {
                doc.header.fat_sync_time = preDoc.fat_sync_time;

                // Only a stored status strictly higher than the incoming one stops the replace,
                // and the method then returns having written nothing. Example: stored 3 with
                // incoming 1 returns at once, while stored 1 with incoming 1 goes on.
                if (preDoc.fat_status > doc.header.fat_status)
                {
                    // ho un documento salvato in database gia piu avanti rispetto a quello passato
                    // per aggiornamemtento.
                    return;
                }

                // Status 2 is the value applied to the stored copy on every pass of the loop
                // below.
                val = 2; // CANCELLA

                // Each status-2 update changes the stored copy, and the copy is reloaded after
                // every write. The loop stops only when the reloaded status reads 0, and a copy
                // that can no longer be found throws not-found.
                while (preDoc.fat_status != 0)
                {
                    FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref preDoc, ref val);

                    if (!FattureDb.Search(ref cmd, doc.header.fat_anno, doc.header.fat_tipo, doc.header.fat_n_doc, ref preDoc))
                    {
                        //ERRORE
                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                    }
                }

                // Once the stored copy is back at status 0, DB_CLEAR is applied to it before the
                // incoming document is inserted under the same year, type and number.
                FattureDb.Write(ref cmd, DbMessage.DB_CLEAR, ref preDoc, ref val);
            }

            // aggiorno doc a status iniziale
            val = 0;
            // Insertion always starts at status 0, whatever the incoming status. The saved status
            // is reached afterwards through updates. The reload that follows the insert fills
            // doc.header with the stored values.
            doc.header.fat_status = 0;
            FattureDb.Write(ref cmd, DbMessage.DB_INSERT, ref doc.header, ref val);

            // ricarico doc per essere sicuro di avere il codice assegnato dal db
            if (!FattureDb.Search(ref cmd, doc.header.fat_anno, doc.header.fat_tipo, doc.header.fat_n_doc, ref doc.header))
            {
                //ERRORE
                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
            }

            // Rows are inserted as given. When doc.rows is null, only the header is written.
            if(doc.rows != null)
            {
                foreach (var item in doc.rows)
                {
                    var rowTemp = item;
                    // A fresh SerialParam is created for each row, so serials never carry over
                    // from one row to the next. arr_ser stays null when the row has no serials.
                    var serTemp = new SerialParam();                 
                    if (rowTemp.serials != null) {
                        foreach (var serItem in rowTemp.serials){
                            // Each serial code becomes one SerialEdit bound to the row's deposit
                            // and article, with sheet and row fixed at 0.
                            var sersing = new SerialEdit();
                            sersing.sheet = 0;
                            sersing.row = 0;
                            sersing.dep = rowTemp.rig_dep;
                            sersing.cod_art = rowTemp.rig_art;
                            sersing.cod_ser = serItem;
                            if (serTemp.arr_ser == null) serTemp.arr_ser = new List<SerialEdit>();
                            serTemp.arr_ser.Add(sersing);
                        }
                    }
                    // Rows are written with whatever year, type and number they carry. Unlike
                    // Write, this method does not copy the header's key onto them.
                    FatRowDb.Write(ref cmd, DbMessage.DB_INSERT, ref rowTemp, ref serTemp);
                }
            }

            // ricarico doc per essere sicuro di avere il codice assegnato dal db
            if (!FattureDb.Search(ref cmd, doc.header.fat_anno, doc.header.fat_tipo, doc.header.fat_n_doc, ref doc.header))
            {
                //ERRORE
                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
            }

            // Replays the transitions for the saved incoming status, reloading between writes.
            // Status 0 needs nothing more; 1 applies 1; 2 applies 2 straight from 0; 3 applies 1
            // then 3; 4 applies 1 then 4. Example: an incoming status-4 document is inserted at 0,
            // moved to 1, reloaded, moved to 4 and reloaded.
            if (fat_status == 1)
            {
                val = 1; // INSERISCI

                FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref doc.header, ref val);
            }

            // Status 3 is not set directly from 0. The document passes through 1 first, and the
            // reload in between gives the second update the stored row to work on.
            if (fat_status == 3)
            {
                val = 1; // INSERISCI

                FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref doc.header, ref val);

                if (!FattureDb.Search(ref cmd, doc.header.fat_anno, doc.header.fat_tipo, doc.header.fat_n_doc, ref doc.header))
                {
                    //ERRORE
                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                }

                val = 3; // SOPPIAMO

                FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref doc.header, ref val);

                if (!FattureDb.Search(ref cmd, doc.header.fat_anno, doc.header.fat_tipo, doc.header.fat_n_doc, ref doc.header))
                {
                    //ERRORE
                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                }
            }

            // Follows the same two-step path as status 3, but ends at 4.
            if (fat_status == 4)
            {
                val = 1; // INSERISCI

                FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref doc.header, ref val);

                if (!FattureDb.Search(ref cmd, doc.header.fat_anno, doc.header.fat_tipo, doc.header.fat_n_doc, ref doc.header))
                {
                    //ERRORE
                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                }

                val = 4; // SALDIAMO

                FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref doc.header, ref val);

                if (!FattureDb.Search(ref cmd, doc.header.fat_anno, doc.header.fat_tipo, doc.header.fat_n_doc, ref doc.header))
                {
                    //ERRORE
                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                }
            }

            // Status 2 is applied straight from 0, without passing through 1, and no reload
            // follows it.
            if (fat_status == 2)
            {
                val = 2; // CANCELLA

                FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref doc.header, ref val);
            }
        }
        /// <summary>
        /// Adds a new document. It validates the header and records a token note, then creates or
        /// updates the customer and updates source documents. It then fills defaults, assigns the
        /// next number in the register's range, and inserts header, integrations and rows before
        /// recalculating and applying the requested status. cmd is shared by every step, and each
        /// query replaces its CommandText, so any step that reads results must finish with its
        /// reader first.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref Documenti val, ref object obj, bool joined = false)
        {
            // status is the value handed to FattureDb.Write. It is reused for source documents
            // during the evasion passes and later for the new header.
            short status = 0;

            // After trimming, the register must have one or two characters. A blank or longer code
            // fails before any write. Example: " AB " passes, "ABC" fails.
            if (string.IsNullOrWhiteSpace(val.header.fat_registro) || val.header.fat_registro.Trim().Length > 2)
            {
                throw new RsaException(RsaException.InvalidRegistroMsg, RsaException.InvalidRegistroErr);
            }

            // A year of 0 takes the configured working year.
            if (val.header.fat_anno == 0)
                val.header.fat_anno = DbUtils.GetImpoOptions().dit_anno;

            DateTime dataDoc = val.header.fat_d_doc;
            // The document date must fall in the document year, checked after the default above. A
            // date in another year throws even when the year itself was defaulted.
            if (dataDoc.Year != val.header.fat_anno)
            {
                throw new RsaException(RsaException.InvalidAnnoMsg, RsaException.InvalidAnnoErr);
            }

            // The register is normalised to upper case, and each of its characters must then be A
            // to Z. Example: "ab" becomes "AB" and passes, while "A1" fails on its second
            // character.
            val.header.fat_registro = val.header.fat_registro?.Trim().ToUpper();
            if (string.IsNullOrWhiteSpace(val.header.fat_registro))
            {
                throw new RsaException(RsaException.InvalidRegistroMsg, RsaException.InvalidRegistroErr);
            }
            if (val.header.fat_registro[0] < 'A' || val.header.fat_registro[0] > 'Z')
            {
                throw new RsaException(RsaException.InvalidRegistroMsg, RsaException.InvalidRegistroErr);
            }
            if (val.header.fat_registro.Length > 1)
            {
                if (val.header.fat_registro[1] < 'A' || val.header.fat_registro[1] > 'Z')
                {
                    throw new RsaException(RsaException.InvalidRegistroMsg, RsaException.InvalidRegistroErr);
                }
            }

            // CONTROLLO DATI INPUT

            // CONTROLLO STATUS DEL DOCUMENTO
            if (val.header.fat_status != 0 && val.header.fat_status != 1)
            {
                throw new RsaException(RsaException.InvalidDocStatusMsg, RsaException.InvalidDocStatusErr);
            }

            // CONTROLLO TIPI DI DOCUMENTO GESTITI DAL PROGRAMMA
            bool tipoValido = false;
            // Types 0 through 15 are accepted. The two switches further down give specific
            // handling to some of them, and the rest go on with the shared defaults.
            if (val.header.fat_tipo >= 0 && val.header.fat_tipo <= 15)
            {
                tipoValido = true;
            }
            if (!tipoValido)
            {
                throw new RsaException(RsaException.InvalidTipoDocMsg, RsaException.InvalidTipoDocErr);
            }


            // ASSEGNAZIONE RACCOLTA PARAMETRI E SCRITTURA NOTA
            var note = new TokenDb();
            // tok_codice starts at 1, and the code from every row returned by the query is added
            // to it. With the descending order, a single returned row gives the highest stored
            // code plus one.
            note.tok_codice = 1;

            cmd.CommandText = DbUtils.QueryAdapt("SELECT tok_codice FROM admin.token ORDER BY tok_codice DESC", 1, 0);
            OdbcDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                note.tok_codice += reader.GetInt32(reader.GetOrdinal("tok_codice"));
            }
            reader.Close();

            // The description identifies the document by year, type, displayed number and
            // register. fat_n_doc is still the incoming value at this point, because the real
            // number is assigned further down.
            note.tok_desc = $"DOCUMENTI ADDDOC {val.header.fat_anno}-{val.header.fat_tipo}-{DbUtils.GetShowedNumDoc(val.header.fat_n_doc)}/{val.header.fat_registro}";
            try
            {
                // A hashing failure is logged and swallowed. tok_token then stays unset, no note
                // is written, and the document write continues.
                note.tok_token = HashingHelper.CalculateUniqueHash(val);
            }
            catch(Exception ex)
            {
                Serilog.Log.Error($"Generata Eccezione  non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
            }

            // The note is written only when a hash was actually produced.
            if (!string.IsNullOrWhiteSpace(note.tok_token)) { string tokenExtra = ""; TokenDb.Write(ref cmd, DbMessage.DB_ADD, ref note, ref tokenExtra); }

            // Customer upsert: match by VAT number first, then by tax code, otherwise start from a
            // blank record. Example: a customer with an empty VAT number and a known tax code is
            // found by tax code and then updated.
            if (val.customer != null)
            {
                object extra = null;
                bool trovato = false;
                var clienti = new ClientiDb();

                if (!string.IsNullOrWhiteSpace(val.customer.cli_piva))
                {
                    trovato = ClientiDb.SearchPiva(ref cmd, val.customer.cli_piva, ref clienti);
                }

                if (!trovato && !string.IsNullOrWhiteSpace(val.customer.cli_codfis))
                {
                    trovato = ClientiDb.SearchCodfis(ref cmd, val.customer.cli_codfis, ref clienti);
                }

                if (!trovato)
                {
                    // Blank prepares an empty record to insert. The contact fields below overwrite
                    // it in either case.
                    ClientiDb.Blank(ref cmd, ref clienti);
                }

                // Every listed field is copied from the request, including empty ones, so an
                // update replaces stored values with blanks wherever the request has none.
                clienti.cli_rag_soc1 = val.customer.cli_rag_soc1;
                clienti.cli_rag_soc2 = val.customer.cli_rag_soc2;
                clienti.cli_pers = val.customer.cli_pers;
                clienti.cli_codfis = val.customer.cli_codfis;
                clienti.cli_piva = val.customer.cli_piva;
                clienti.cli_indirizzo = val.customer.cli_indirizzo;
                clienti.cli_citta = val.customer.cli_citta;
                clienti.cli_cap = val.customer.cli_cap;
                clienti.cli_prov = val.customer.cli_prov;
                clienti.cli_naz = val.customer.cli_naz;
                clienti.cli_pec = val.customer.cli_pec;
                clienti.cli_cod_ipa = val.customer.cli_cod_ipa;
                clienti.cli_cod_destinatario = val.customer.cli_cod_destinatario;
                clienti.cli_email = val.customer.cli_email;

                // An existing customer is updated and a new one inserted, and joined is forwarded
                // to the write either way.
                if (trovato)
                {
                    ClientiDb.Write(ref cmd, DbMessage.DB_UPDATE, ref clienti, ref extra, joined);
                }
                else
                {
                    ClientiDb.Write(ref cmd, DbMessage.DB_INSERT, ref clienti, ref extra, joined);
                }

                // From here on val.customer is the stored record and the header points to its
                // code. The counterpart check further down relies on that code.
                val.customer = clienti;
                val.header.fat_inte = clienti.cli_codice;
            }

            // GESTISCO HO/OF EVASI IN DATABASE PRECEDENTE

            List<int> numDocTipo9 = null;

            // These lists collect the distinct source document numbers referenced by rows of type
            // 9 and type 7. Each stays null when no row refers to such a document.
            List<int> numDocTipo7 = null;

            // annoPrec marks a type-7 source found only in the previous year's database.
            bool annoPrec;

            // These passes read rig_tipo and rig_n_doc as references to source documents. They
            // must run before the row validation loop further down, which overwrites those fields
            // with the new document's key.
            if (val.rows != null)
            {
                foreach (var riga in val.rows)
                {
                    // A row takes part only if it names a source number, the source type is 9 or
                    // 7, and it carries an article code. The three continues skip every other row.
                    if (riga.rig_n_doc == 0) continue; // libero
                    if (riga.rig_tipo != 9 && riga.rig_tipo != 7) continue; // libero
                    if (string.IsNullOrWhiteSpace(riga.rig_art)) continue; // libero

                    if (riga.rig_tipo == 9)
                    {
                        // IndexOf keeps each number only once. Example: rows referring to orders
                        // 12, 12 and 15 give the list 12, 15.
                        if (numDocTipo9 == null)
                        {
                            numDocTipo9 = new List<int>();
                            numDocTipo9.Add(riga.rig_n_doc);
                        }
                        else if (numDocTipo9.IndexOf(riga.rig_n_doc) == -1)
                        {
                            numDocTipo9.Add(riga.rig_n_doc);
                        }

                        continue; // riga
                    }

                    if (numDocTipo7 == null)
                    {
                        numDocTipo7 = new List<int>();
                        numDocTipo7.Add(riga.rig_n_doc);
                    }
                    else if (numDocTipo7.IndexOf(riga.rig_n_doc) == -1)
                    {
                        numDocTipo7.Add(riga.rig_n_doc);
                    }
                }

                // PER ALLINEARA ALLA VECCHIA GESTIONE DOCUMENTI EVASI IN DATABASE PRECEDENTE
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(val.header.fat_anno - 1)))
                {
                    // The connection targets the database of the year before the document year and
                    // is opened whenever rows exist, even when no row refers to a source. cmd1 is
                    // its command.
                    conn.Open();
                    var cmd1 = new OdbcCommand();
                    cmd1.Connection = conn;
                    if (numDocTipo9 != null)
                    {
                        foreach (int numDoc in numDocTipo9)
                        {
                            bool inAnnoPrec = false;
                            var fatture = new FattureDb();
                            // Each source is looked up in the current year first, then in the
                            // previous year's database, and a source found in neither throws.
                            // inAnnoPrec records which database holds it, and every later write
                            // for it goes there.
                            if (!FattureDb.Search(ref cmd, val.header.fat_anno, 9, numDoc, ref fatture, false, true))
                            {
                                if (!FattureDb.Search(ref cmd1, val.header.fat_anno - 1, 9, numDoc, ref fatture, false, true))
                                {
                                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                }

                                inAnnoPrec = true;
                            }

                            // A source must be at status 1 or 4. Any other status stops the whole
                            // write with an error, after the customer and token writes have
                            // already run.
                            if (fatture.fat_status != 1 && fatture.fat_status != 4)
                            {
                                throw new RsaException(RsaException.InvalidDocStatusMsg, RsaException.InvalidDocStatusErr);
                            }

                            // A status-1 source gets two status-2 updates, each followed by a
                            // reload so the next write works on the stored row. A status-4 source
                            // gets one. Both branches end holding the reloaded source.
                            if (fatture.fat_status == 1)
                            {
                                status = 2; // CANCELLA 

                                if (inAnnoPrec)
                                {
                                    FattureDb.Write(ref cmd1, DbMessage.DB_UPDATE, ref fatture, ref status);

                                    if (!FattureDb.Search(ref cmd1, fatture.fat_anno, fatture.fat_tipo, fatture.fat_n_doc, ref fatture))
                                    {
                                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                    }

                                    FattureDb.Write(ref cmd1, DbMessage.DB_UPDATE, ref fatture, ref status);

                                    if (!FattureDb.Search(ref cmd1, fatture.fat_anno, fatture.fat_tipo, fatture.fat_n_doc, ref fatture))
                                    {
                                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                    }
                                }
                                else
                                {
                                    FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref fatture, ref status);

                                    if (!FattureDb.Search(ref cmd, fatture.fat_anno, fatture.fat_tipo, fatture.fat_n_doc, ref fatture))
                                    {
                                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                    }

                                    FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref fatture, ref status);

                                    if (!FattureDb.Search(ref cmd, fatture.fat_anno, fatture.fat_tipo, fatture.fat_n_doc, ref fatture))
                                    {
                                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                    }
                                }
                            }
                            else
                            {
                                status = 2; // CANCELLA 

                                if (inAnnoPrec)
                                {
                                    FattureDb.Write(ref cmd1, DbMessage.DB_UPDATE, ref fatture, ref status);

                                    if (!FattureDb.Search(ref cmd1, fatture.fat_anno, fatture.fat_tipo, fatture.fat_n_doc, ref fatture))
                                    {
                                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                    }
                                }
                                else
                                {
                                    FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref fatture, ref status);

                                    if (!FattureDb.Search(ref cmd, fatture.fat_anno, fatture.fat_tipo, fatture.fat_n_doc, ref fatture))
                                    {
                                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                    }
                                }
                            }
                        }
                    }

                    if (numDocTipo7 != null)
                    {
                        foreach (int numDoc in numDocTipo7)
                        {
                            // Type-7 sources get the same handling as the type-9 sources above,
                            // with annoPrec playing the role of inAnnoPrec.
                            annoPrec = false;
                            var fatture = new FattureDb();
                            if (!FattureDb.Search(ref cmd, val.header.fat_anno, 7, numDoc, ref fatture, false, true))
                            {
                                if (!FattureDb.Search(ref cmd1, val.header.fat_anno - 1, 7, numDoc, ref fatture, false, true))
                                {
                                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                }

                                annoPrec = true;
                            }

                            if (fatture.fat_status != 1 && fatture.fat_status != 4)
                            {
                                throw new RsaException(RsaException.InvalidDocStatusMsg, RsaException.InvalidDocStatusErr);
                            }

                            if (fatture.fat_status == 1)
                            {
                                status = 2; //CANCELLA

                                if (annoPrec)
                                {
                                    FattureDb.Write(ref cmd1, DbMessage.DB_UPDATE, ref fatture, ref status);

                                    if (!FattureDb.Search(ref cmd1, fatture.fat_anno, fatture.fat_tipo, fatture.fat_n_doc, ref fatture))
                                    {
                                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                    }

                                    FattureDb.Write(ref cmd1, DbMessage.DB_UPDATE, ref fatture, ref status);

                                    if (!FattureDb.Search(ref cmd1, fatture.fat_anno, fatture.fat_tipo, fatture.fat_n_doc, ref fatture))
                                    {
                                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                    }
                                }
                                else
                                {
                                    FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref fatture, ref status);

                                    if (!FattureDb.Search(ref cmd, fatture.fat_anno, fatture.fat_tipo, fatture.fat_n_doc, ref fatture))
                                    {
                                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                    }

                                    FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref fatture, ref status);

                                    if (!FattureDb.Search(ref cmd, fatture.fat_anno, fatture.fat_tipo, fatture.fat_n_doc, ref fatture))
                                    {
                                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                    }
                                }
                            }
                            else
                            {
                                status = 2; // CANCELLA 

                                if (annoPrec)
                                {
                                    FattureDb.Write(ref cmd1, DbMessage.DB_UPDATE, ref fatture, ref status);

                                    if (!FattureDb.Search(ref cmd1, fatture.fat_anno, fatture.fat_tipo, fatture.fat_n_doc, ref fatture))
                                    {
                                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                    }
                                }
                                else
                                {
                                    FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref fatture, ref status);

                                    if (!FattureDb.Search(ref cmd, fatture.fat_anno, fatture.fat_tipo, fatture.fat_n_doc, ref fatture))
                                    {
                                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                    }
                                }
                            }
                        }
                    }

                    // GESTISCO OF/HO EVASIONI IN DATABASE PRECEDENTE

                    foreach (var riga in val.rows)
                    {
                        // Updates to source rows carry no serials, so null is passed.
                        SerialParam serials = null;

                        // Uses the same filter as the collection pass, so exactly the rows counted
                        // there update source rows here.
                        if (riga.rig_n_doc == 0) continue; // libero
                        if (riga.rig_tipo != 9 && riga.rig_tipo != 7) continue; // libero
                        if (string.IsNullOrWhiteSpace(riga.rig_art)) continue; // libero

                        // pm chooses the database: rows whose rig_anno is the previous year use
                        // cmd1, all others use cmd. Example: with document year Y, rig_anno Y-1
                        // goes to the previous database, while rig_anno 0 goes to the current one
                        // and is searched with the document year.
                        bool pm = riga.rig_anno == val.header.fat_anno - 1;
                        var evasiIn = new FatRowDb();
                        if (pm)
                        {
                            // The source row is found by year, type, number and insertion date and
                            // time. A missing row throws.
                            if (!FatRowDb.Search(ref cmd1, riga.rig_anno == 0 ? val.header.fat_anno : riga.rig_anno, riga.rig_tipo, riga.rig_n_doc, riga.rig_d_ins, riga.rig_t_ins, ref evasiIn, false, false, true))
                            {
                                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                            }
                            // This row's quantity is added to the source row's rig_qevasa.
                            // Example: a source rig_qevasa of 4 and a row quantity of 6 give 10.
                            evasiIn.rig_qevasa += riga.rig_qta;
                            FatRowDb.Write(ref cmd1, DbMessage.DB_UPDATE, ref evasiIn, ref serials);
                        }
                        else
                        {
                            if (!FatRowDb.Search(ref cmd, riga.rig_anno == 0 ? val.header.fat_anno : riga.rig_anno, riga.rig_tipo, riga.rig_n_doc, riga.rig_d_ins, riga.rig_t_ins, ref evasiIn, false, false, true))
                            {
                                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                            }
                            evasiIn.rig_qevasa += riga.rig_qta;
                            FatRowDb.Write(ref cmd, DbMessage.DB_UPDATE, ref evasiIn, ref serials);
                        }
                    }

                    // Second pass over the type-9 sources, after their rows have been updated.
                    // Each source is recalculated, moved to status 1, then set to 3 or 4 depending
                    // on its rows' quantities.
                    if (numDocTipo9 != null)
                    {
                        foreach (int numDoc in numDocTipo9)
                        {
                            bool inAnnoPrec = false;
                            var fatture = new FattureDb();
                            // Here the year comes from the document header, as in the lookups
                            // above.
                            if (!FattureDb.Search(ref cmd, val.header.fat_anno, 9, numDoc, ref fatture, false, true))
                            {
                                if (!FattureDb.Search(ref cmd1, val.header.fat_anno - 1, 9, numDoc, ref fatture, false, true))
                                {
                                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                }

                                inAnnoPrec = true;
                            }

                            // cmdDoc is the command of whichever database holds this source. cmd
                            // and cmd1 keep their own connections.
                            var cmdDoc = inAnnoPrec ? cmd1 : cmd;

                            // Totals are recalculated on the source's own database before its
                            // status changes.
                            fatture.FatCalcola(cmdDoc);

                            // Status 1 is applied and the source reloaded, so the later rewrite to
                            // 3 or 4 starts from the stored row.
                            status = 1; // INSERISCI

                            FattureDb.Write(ref cmdDoc, DbMessage.DB_UPDATE, ref fatture, ref status);

                            if (!FattureDb.Search(ref cmdDoc, fatture.fat_anno, fatture.fat_tipo, fatture.fat_n_doc, ref fatture))
                            {
                                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                            }

                            // evasoTotale starts true and drops to false when any row still has
                            // rig_qta above rig_qevasa. evasoParziale turns true when any row has
                            // rig_qevasa above 0. The loop breaks once both outcomes are known.
                            bool evasoTotale = true;
                            bool evasoParziale = false;
                            cmdDoc.CommandText = "SELECT rig_qta, rig_qevasa FROM admin.fatrow2 WHERE  rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ?";
                            // Parameters are cleared so that only the three placeholders below are
                            // bound to this query.
                            cmdDoc.Parameters.Clear();
                            cmdDoc.Parameters.Add("@anno", OdbcType.Int).Value = fatture.fat_anno;
                            cmdDoc.Parameters.Add("@tipo", OdbcType.SmallInt).Value = fatture.fat_tipo;
                            cmdDoc.Parameters.Add("@num", OdbcType.Int).Value = fatture.fat_n_doc;
                            using (OdbcDataReader readerRighe = cmdDoc.ExecuteReader())
                            {
                                while (readerRighe.Read())
                                {
                                    double qta = readerRighe.GetDouble(readerRighe.GetOrdinal("rig_qta"));
                                    double qevasa = readerRighe.GetDouble(readerRighe.GetOrdinal("rig_qevasa"));
                                    if (qevasa > 0.0)
                                    {
                                        evasoParziale = true;
                                    }

                                    if (qta > qevasa)
                                    {
                                        evasoTotale = false;
                                        if (evasoParziale)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }

                            // Decision from the scan. Example: rows (10, 10) and (5, 5) give
                            // status 3; (10, 10) and (5, 0) give 4; a single row (10, 0) gives
                            // neither, and the source stays at 1. A source with no rows keeps
                            // evasoTotale true and gets 3.
                            if (evasoTotale)
                            {
                                status = 3; // EVADI

                                FattureDb.Write(ref cmdDoc, DbMessage.DB_REWRITE, ref fatture, ref status);
                            }
                            else if (evasoParziale)
                            {
                                status = 4; // PARZ_EVASO

                                FattureDb.Write(ref cmdDoc, DbMessage.DB_REWRITE, ref fatture, ref status);
                            }
                        }
                    }

                    // Type-7 sources get the same recalculation and status decision as type 9.
                    if (numDocTipo7 != null)
                    {
                        foreach (int numDoc in numDocTipo7)
                        {
                            bool inAnnoPrec = false;
                            var fatture = new FattureDb();
                            if (!FattureDb.Search(ref cmd, val.header.fat_anno, 7, numDoc, ref fatture, false, true))
                            {
                                if (!FattureDb.Search(ref cmd1, val.header.fat_anno - 1, 7, numDoc, ref fatture, false, true))
                                {
                                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                }

                                inAnnoPrec = true;
                            }

                            var cmdDoc = inAnnoPrec ? cmd1 : cmd;

                            fatture.FatCalcola(cmdDoc);

                            status = 1; // INSERISCI

                            FattureDb.Write(ref cmdDoc, DbMessage.DB_UPDATE, ref fatture, ref status);

                            if (!FattureDb.Search(ref cmdDoc, fatture.fat_anno, fatture.fat_tipo, fatture.fat_n_doc, ref fatture))
                            {
                                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                            }

                            bool evasoTotale = true;
                            bool evasoParziale = false;
                            cmdDoc.CommandText = "SELECT rig_qta, rig_qevasa FROM admin.fatrow2 WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ?";
                            cmdDoc.Parameters.Clear();
                            cmdDoc.Parameters.Add("@anno", OdbcType.Int).Value = fatture.fat_anno;
                            cmdDoc.Parameters.Add("@tipo", OdbcType.SmallInt).Value = fatture.fat_tipo;
                            cmdDoc.Parameters.Add("@num", OdbcType.Int).Value = fatture.fat_n_doc;
                            using (OdbcDataReader readerRighe = cmdDoc.ExecuteReader())
                            {
                                while (readerRighe.Read())
                                {
                                    double qta = readerRighe.GetDouble(readerRighe.GetOrdinal("rig_qta"));
                                    double qevasa = readerRighe.GetDouble(readerRighe.GetOrdinal("rig_qevasa"));
                                    if (qevasa > 0.0)
                                    {
                                        evasoParziale = true;
                                    }

                                    if (qta > qevasa)
                                    {
                                        evasoTotale = false;
                                        if (evasoParziale)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }

                            if (evasoTotale)
                            {
                                status = 3; // EVADI

                                FattureDb.Write(ref cmdDoc, DbMessage.DB_REWRITE, ref fatture, ref status);
                            }
                            else if (evasoParziale)
                            {
                                status = 4; // PARZ_EVASO

                                FattureDb.Write(ref cmdDoc, DbMessage.DB_REWRITE, ref fatture, ref status);
                            }
                        }
                    }

                    // The connection is closed explicitly, although leaving the using block would
                    // also dispose it.
                    conn.Close();
                }
            }

            // Warehouse and accounting causali are chosen by type, and a nonzero fat_mag or
            // fat_con in the request takes precedence over the configured default. Types not
            // listed here, such as 6 and 8, search neither and keep the freshly constructed
            // objects.
            var cauMaga = new CauMagaDb();
            var cauCont = new CauContDb();
            switch (val.header.fat_tipo)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                    CauMagaDb.Search(ref cmd, ((val.header.fat_mag != 0) ? val.header.fat_mag : DbUtils.GetImpoOptions().dit_mag_vendite), ref cauMaga);
                    CauContDb.Search(ref cmd, ((val.header.fat_con != 0) ? val.header.fat_con : DbUtils.GetImpoOptions().dit_con_vendite), ref cauCont);
                    break;
                case 13:
                    // For type 13, the dit_mov_fpf option chooses between two warehouse defaults.
                    if (DbUtils.GetImpoOptions().dit_mov_fpf)
                    {
                        CauMagaDb.Search(ref cmd, ((val.header.fat_mag != 0) ? val.header.fat_mag : DbUtils.GetImpoOptions().dit_mag_ven_no), ref cauMaga);
                    }
                    else
                    {
                        CauMagaDb.Search(ref cmd, ((val.header.fat_mag != 0) ? val.header.fat_mag : DbUtils.GetImpoOptions().dit_mag_vendite), ref cauMaga);
                    }

                    CauContDb.Search(ref cmd, ((val.header.fat_con != 0) ? val.header.fat_con : DbUtils.GetImpoOptions().dit_con_vendite), ref cauCont);
                    // Type 13 takes its section from the pro forma setting, so the section default
                    // further down applies to it only when that setting is 0.
                    val.header.fat_sez = DbUtils.GetImpoOptions().dit_sez_pro_forma;
                    break;
                case 12:
                    CauContDb.Search(ref cmd, ((val.header.fat_con != 0) ? val.header.fat_con : DbUtils.GetImpoOptions().dit_con_vendite), ref cauCont);
                    break;
                case 10:
                    CauContDb.Search(ref cmd, ((val.header.fat_con != 0) ? val.header.fat_con : DbUtils.GetImpoOptions().dit_con_autofat), ref cauCont);
                    break;
                case 5:
                    CauMagaDb.Search(ref cmd, ((val.header.fat_mag != 0) ? val.header.fat_mag : DbUtils.GetImpoOptions().dit_mag_vendite), ref cauMaga);
                    CauContDb.Search(ref cmd, ((val.header.fat_con != 0) ? val.header.fat_con : DbUtils.GetImpoOptions().dit_con_ricevute), ref cauCont);
                    break;
                case 7:
                    CauMagaDb.Search(ref cmd, ((val.header.fat_mag != 0) ? val.header.fat_mag : DbUtils.GetImpoOptions().dit_mag_ven_no), ref cauMaga);
                    break;
                case 9:
                    CauMagaDb.Search(ref cmd, ((val.header.fat_mag != 0) ? val.header.fat_mag : DbUtils.GetImpoOptions().dit_mag_ord_for), ref cauMaga);
                    // Type 9 is given fat_rel 1, which sends it through the supplier checks below,
                    // and fat_rag follows the dit_ofo_frazionabili option.
                    val.header.fat_rel = 1;
                    val.header.fat_rag = (DbUtils.GetImpoOptions().dit_ofo_frazionabili ? 1 : 0);
                    val.header.fat_ord_in_arrivo = true;
                    break;
                case 11:
                    val.header.fat_rel = 1;
                    break;
                case 14:
                    CauContDb.Search(ref cmd, ((val.header.fat_con != 0) ? val.header.fat_con : DbUtils.GetImpoOptions().dit_con_anomalie), ref cauCont);
                    val.header.fat_rel = 1;
                    val.header.fat_credito = 1;
                    break;
                case 15:
                    val.header.fat_rel = 0;
                    val.header.fat_credito = 1;
                    break;
            }

            // An in-transit flag already true in the request is kept; otherwise the flag follows
            // the warehouse causale.
            if (!val.header.fat_in_transito)
            {
                val.header.fat_in_transito = cauMaga.cau_in_transito;
            }

            // Exactly one of the three cura flags ends up set, with priority going to 0, then 1,
            // then 2, and 2 as the default. Example: cura_1 = 1 and cura_2 = 1 leave only cura_1
            // set, while all three at 0 set cura_2.
            if (val.header.fat_cura_0 == 1)
            {
                val.header.fat_cura_1 = 0;
                val.header.fat_cura_2 = 0;
            }
            else if (val.header.fat_cura_1 == 1)
            {
                val.header.fat_cura_0 = 0;
                val.header.fat_cura_2 = 0;
            }
            else if (val.header.fat_cura_2 == 1)
            {
                val.header.fat_cura_0 = 0;
                val.header.fat_cura_1 = 0;
            }
            else
            {
                val.header.fat_cura_0 = 0;
                val.header.fat_cura_1 = 0;
                val.header.fat_cura_2 = 1;
            }

            // Only types 1, 2 and 4 get a default packaging code of 1 and a default carrier, which
            // is the configured one or else code 1.
            if (val.header.fat_tipo == 2 || val.header.fat_tipo == 1 || val.header.fat_tipo == 4)
            {
                if (val.header.fat_imb == 0)
                {
                    var imballi = new ImballiDb();
                    ImballiDb.Search(ref cmd, 1, ref imballi);
                    val.header.fat_imb = imballi.imb_codice;
                }

                // Choosing a default carrier also stamps the transport date and time with now. A
                // carrier given in the request with no transport date gets now as well.
                if (val.header.fat_tra == 0)
                {
                    var trasp = new TrasportiDb();
                    if (DbUtils.GetImpoOptions().dit_tra_pre != 0)
                    {
                        TrasportiDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_tra_pre, ref trasp);
                    }
                    else
                    {
                        TrasportiDb.Search(ref cmd, 1, ref trasp);
                    }

                    val.header.fat_tra = trasp.tra_codice;
                    val.header.fat_data_tras = DateTime.Now;
                    val.header.fat_ora_tras = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
                }
                else if (val.header.fat_data_tras == null)
                {
                    val.header.fat_data_tras = DateTime.Now;
                    val.header.fat_ora_tras = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
                }
            }

            // These codes are overwritten with those of the loaded causali, replacing any request
            // value. For types that searched no causale, the codes of the freshly constructed
            // objects are used.
            val.header.fat_mag = cauMaga.cau_codice;
            val.header.fat_con = cauCont.cac_codice;
            val.header.fat_time = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);

            // A section left at 0 takes the accounting causale's section when that section is
            // nonzero and exists, otherwise section 1.
            if (val.header.fat_sez == 0)
            {
                SezioniDb sezioni = null;
                if (cauCont.cac_sez != 0 && SezioniDb.Search(ref cmd, cauCont.cac_sez, ref sezioni))
                {
                    val.header.fat_sez = cauCont.cac_sez;
                }
                else
                {
                    val.header.fat_sez = 1;
                }
            }

            val.header.fat_d_diversa = DateTime.Now;
            // Colli and weight are recalculated only when given as 0, where a weight below 0.001
            // in absolute value counts as 0. The other recalculation flags are always set.
            val.header.fat_recalc_colli = ((val.header.fat_colli == 0) ? 1 : 0);
            val.header.fat_recalc_peso = ((Math.Abs(val.header.fat_peso) < 0.001) ? 1 : 0);
            val.header.fat_recalc_trasp = true;
            val.header.fat_recalc_incef = true;
            val.header.fat_recalc_varie = true;
            val.header.fat_recalc_spese = true;
            val.header.fat_recalc_bolli = true;

            // Rounding allowances are enabled when the configured year is 2002 or later.
            if (DbUtils.GetImpoOptions().dit_anno >= 2002)
            {
                val.header.fat_calc_abbuoni = 1;
            }

            // Types 5 and 9 keep the request value of fat_sco_iva_esc; all other types take the
            // configured one.
            if (val.header.fat_tipo != 5 && val.header.fat_tipo != 9)
            {
                val.header.fat_sco_iva_esc = DbUtils.GetImpoOptions().dit_sco_iva_esc;
            }

            // Second assignment of fat_rel by type, which overrides the first switch for the types
            // listed. Types 9 and 11 keep the 1 set above, while types 4, 8 and 13 keep the
            // request value.
            switch (val.header.fat_tipo)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 5:
                case 7:
                case 12:
                case 15:
                    val.header.fat_rel = 0;
                    break;
                // Type 6 is also given fat_rag 1 and takes the VAT-included setting as its
                // scorporo flag.
                case 6:
                    val.header.fat_rel = 0;
                    val.header.fat_rag = 1;
                    val.header.fat_scorporo = DbUtils.GetImpoOptions().dit_iva_inc;
                    break;
                case 10:
                case 14:
                    val.header.fat_rel = 1;
                    break;
            }

            val.header.fat_rel_des = true;

            // Number assignment looks at documents of the same year and type whose numbers fall in
            // the register's range, and any number in the request is ignored. The read loop keeps
            // the value of the last row it reads, so with the descending order a single returned
            // row gives the highest number.
            cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(fat_n_doc,0) AS num FROM admin.fatture2 WHERE fat_anno = ? AND fat_tipo = ? AND fat_n_doc BETWEEN ? AND ? ORDER BY fat_n_doc DESC", 1, 0);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@anno", OdbcType.Int).Value = val.header.fat_anno;
            cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = val.header.fat_tipo;
            cmd.Parameters.Add("@min", OdbcType.Int).Value = DbUtils.GetFirstRegNumber(val.header.fat_registro);
            cmd.Parameters.Add("@max", OdbcType.Int).Value = DbUtils.GetLastRegNumber(val.header.fat_registro);
            // Reset to 0 so that an empty result can be detected below.
            val.header.fat_n_doc = 0;

            reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                val.header.fat_n_doc = reader.GetInt32(reader.GetOrdinal("num"));
            }
            reader.Close();

            // Example: for a register range starting at F, no existing documents gives F + 1, and
            // a highest existing number of F + 7 gives F + 8.
            if (val.header.fat_n_doc == 0)
            {
                val.header.fat_n_doc = 1 + DbUtils.GetFirstRegNumber(val.header.fat_registro);
            }
            else
            {
                val.header.fat_n_doc++;
            }

            // A counterpart is required. fat_inte 0 fails with the customer error when fat_rel is
            // 0 and with the supplier error when it is 1.
            if (val.header.fat_inte == 0 && val.header.fat_rel == 0)
            {
                throw new RsaException(RsaException.ClientiMsg, RsaException.ClientiErr);
            }

            if (val.header.fat_inte == 0 && val.header.fat_rel == 1)
            {
                throw new RsaException(RsaException.FornitoriMsg, RsaException.FornitoriErr);
            }

            // fat_rel 0 reads the customer and any other value reads the supplier, and the record
            // must exist. Payment and bank are filled only when the request left them 0, and the
            // customer's VAT code only when the customer has one.
            if (val.header.fat_rel == 0)
            {
                var clientiDb = new ClientiDb();

                if (!ClientiDb.Search(ref cmd, val.header.fat_inte, ref clientiDb))
                {
                    throw new RsaException(RsaException.ClientiMsg, RsaException.ClientiErr);
                }

                if (clientiDb.cli_iva != 0)
                {
                    val.header.fat_iva_cli = clientiDb.cli_iva;
                }

                if (val.header.fat_pag == 0)
                {
                    val.header.fat_pag = clientiDb.cli_pag;
                }

                if (val.header.fat_ban == 0)
                {
                    val.header.fat_ban = clientiDb.cli_ban;
                }
            }
            else
            {
                var fornitoriDb = new FornitoriDb();

                if (!FornitoriDb.Search(ref cmd, val.header.fat_inte, ref fornitoriDb))
                {
                    throw new RsaException(RsaException.FornitoriMsg, RsaException.FornitoriErr);
                }

                if (val.header.fat_pag == 0)
                {
                    val.header.fat_pag = fornitoriDb.for_pag;
                }

                if (val.header.fat_ban == 0)
                {
                    val.header.fat_ban = fornitoriDb.for_ban;
                }
            }

            if (val.rows != null)
            {
                // numRiga counts rows from 1 and is appended to each row error message.
                var numRiga = 0; // per definire msg di errore in caso di riga non valida
                foreach (var riga in val.rows)
                {
                    DepositiDb deposito = null;

                    // Rows take the new document's key here. The number is stamped again just
                    // before insertion, because the duplicate retry can still raise it.
                    riga.rig_anno = val.header.fat_anno;
                    riga.rig_tipo = val.header.fat_tipo;
                    riga.rig_n_doc = val.header.fat_n_doc;

                    numRiga++;

                    // A deposit of 0 takes the active deposit. If that is also 0, or the deposit
                    // does not exist, the row fails. This check runs for free-text rows too,
                    // before their deposit is reset to 0.
                    if (riga.rig_dep == 0)
                    {
                        riga.rig_dep = DbUtils.GetImpoOptions().dit_dep_attivo;
                    }

                    if (riga.rig_dep == 0)
                    {
                        throw new RsaException(RsaException.InvalidDepositoMsg + String.Format("N. riga : {0}", numRiga), RsaException.InvalidDepositoErr);
                    }

                    if (!DepositiDb.Search(ref cmd, riga.rig_dep, ref deposito))
                    {
                        throw new RsaException(RsaException.DepositoMsg + String.Format("N. riga : {0}", numRiga), RsaException.DepositoErr);
                    }

                    // A row with an article code must reference an existing article, which then
                    // supplies the description, VAT, unit, weight and supplier-code defaults.
                    if (!string.IsNullOrWhiteSpace(riga.rig_art))
                    {
                        var artAnagDb = new ArtAnagDb();
                        if (!ArtAnagDb.Search(ref cmd, riga.rig_art, ref artAnagDb))
                        {
                            throw new RsaException(RsaException.ArticoloMsg + String.Format("N. riga : {0}", numRiga), RsaException.ArticoloErr);
                        }

                        // The default description is the article's first description, followed by
                        // a line-break pair and the second description when that one is not blank.
                        if (string.IsNullOrWhiteSpace(riga.rig_newdes))
                        {
                            riga.rig_newdes = artAnagDb.ana_desc1;
                            if (!string.IsNullOrWhiteSpace(artAnagDb.ana_desc2))
                            {
                                riga.rig_newdes += "\n\r";
                                riga.rig_newdes += artAnagDb.ana_desc2;
                            }
                        }

                        if (riga.rig_iva == 0)
                        {
                            riga.rig_iva = artAnagDb.ana_iva;
                        }

                        // Customer VAT, unit, weight and supplier code always come from the header
                        // and article, replacing request values. Only the VAT code and the
                        // description keep what the request gave.
                        riga.rig_iva_cli = val.header.fat_iva_cli;
                        riga.rig_mis = artAnagDb.ana_mis;
                        riga.rig_peso = artAnagDb.ana_peso;
                        riga.rig_peso_mis = artAnagDb.ana_peso_mis;
                        riga.rig_artfor = artAnagDb.ana_cod_fornitore;

                        riga.rig_iva_inclusa = DbUtils.GetImpoOptions().dit_iva_inc;
                        riga.rig_coef_mol = 1.0;
                        riga.rig_coef_mol2 = 1.0;
                    }
                    else
                    {
                        // A row without an article is free text: a description is mandatory, the
                        // deposit is cleared, and a VAT code of 0 takes the configured one.
                        if (string.IsNullOrWhiteSpace(riga.rig_newdes))
                        {
                            throw new RsaException($"Descrizione articolo obbligatoria in assenza del codice! " + String.Format("N. riga : {0}", numRiga), RsaException.ArticoloErr);
                        }

                        riga.rig_dep = 0;
                        riga.rig_iva = ((riga.rig_iva != 0) ? riga.rig_iva : DbUtils.GetImpoOptions().dit_cod_iva);
                        riga.rig_iva_cli = val.header.fat_iva_cli;
                        riga.rig_iva_inclusa = DbUtils.GetImpoOptions().dit_iva_inc;
                        riga.rig_coef_mol = 1.0;
                        riga.rig_coef_mol2 = 1.0;
                    }

                    // Recalc runs on every validated row before the header is inserted, so a
                    // failing row stops the write before any document record exists.
                    riga.Recalc(ref cmd);
                }
            }

            // The header is inserted at status 0, and the status requested on input is applied
            // only at the end. A duplicate-key error moves on to the next number and retries,
            // while any other error propagates. Example: if F + 8 has been taken meanwhile, F + 9
            // is tried.
            short statusIniziale = val.header.fat_status;
            while (true)
            {
                val.header.fat_status = 0;
                try
                {
                    FattureDb.Write(ref cmd, DbMessage.DB_INSERT, ref val.header, ref status);
                }
                catch (RsaException ex)
                {
                    if (ex.ErrorCode == RsaException.DuplicateErr)
                    {
                        val.header.fat_n_doc++;
                        continue;
                    }
                    throw;
                }
                break;
            }

            // Each integration gets MAX(itg_codice) + 1, read just before its own insert, so
            // consecutive integrations get consecutive codes. Its key points at the new header,
            // and its insertion date and time are cleared.
            if (val.integrations != null)
            {
                foreach (var integrazione in val.integrations)
                {
                    // integrazione and fatIntegrazioniDb name the same item, so fields set through
                    // either one reach the write.
                    var fatIntegrazioniDb = integrazione;
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(itg_codice),0) AS num FROM admin.fatinteg", 0, 0);
                    cmd.Parameters.Clear();
                    integrazione.itg_codice = 0;
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        integrazione.itg_codice = reader.GetInt32(reader.GetOrdinal("num"));
                    }
                    reader.Close();
                    integrazione.itg_codice++;
                    integrazione.itg_tipo = val.header.fat_tipo;
                    integrazione.itg_n_doc = val.header.fat_n_doc;
                    integrazione.itg_anno = val.header.fat_anno;
                    fatIntegrazioniDb.itg_d_ins = null;
                    fatIntegrazioniDb.itg_t_ins = null;

                    FatIntegrazioniDb.Write(ref cmd, DbMessage.DB_INSERT, ref fatIntegrazioniDb, ref obj);
                }
            }

            // All rows share one insertion date and a base time taken now, and each row adds its
            // 1-based position in seconds, split into hours, minutes and seconds. Example: row
            // 3725 gets base + 1 h 2 min 5 s. Distinct times give each row its own key for lookups
            // by year, type, number, date and time, as done for source rows above.
            if (val.rows != null)
            {
                var contatore = 0;
                var dataIns = DateTime.Now;
                var oraIns = new TimeSpan(DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
                foreach (var riga in val.rows)
                {
                    contatore++;
                    var ore = contatore / 3600;
                    var minuti = (contatore - ore * 3600) / 60;
                    var secondi = contatore - ore * 3600 - minuti * 60;

                    // The key is stamped again because the duplicate retry may have raised
                    // fat_n_doc after validation.
                    riga.rig_anno = val.header.fat_anno;
                    riga.rig_tipo = val.header.fat_tipo;
                    riga.rig_n_doc = val.header.fat_n_doc;

                    riga.rig_d_ins = dataIns;
                    riga.rig_t_ins = oraIns + new TimeSpan(ore, minuti, secondi);

                    // Rows of type-9 documents are stored with VAT not included, while other rows
                    // take the configured setting, replacing the value set during validation.
                    if (riga.rig_tipo == 9)
                    {
                        riga.rig_iva_inclusa = 0;
                    }
                    else
                    {
                        riga.rig_iva_inclusa = DbUtils.GetImpoOptions().dit_iva_inc;
                    }

                    var fatRowDb = riga;
                    var serials = new SerialParam();
                    // Rows are written with an empty SerialParam and with the joined flag.
                    FatRowDb.Write(ref cmd, DbMessage.DB_INS, ref fatRowDb, ref serials, joined);
                }
            }

            // The header is reloaded as stored, recalculated, and then given the status saved
            // before insertion. The final reload uses joined and leaves val.header holding the
            // stored record.
            if( FattureDb.Search(ref cmd, val.header.fat_anno, val.header.fat_tipo, val.header.fat_n_doc, ref val.header) == false)
            {
                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
            }
            FattureExtensions.FatCalcola(val.header, cmd);

            status = statusIniziale;
            FattureDb.Write(ref cmd, DbMessage.DB_UPDATE, ref val.header, ref status);
            if (FattureDb.Search(ref cmd, val.header.fat_anno, val.header.fat_tipo, val.header.fat_n_doc, ref val.header, joined, false) == false)
            {
                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
            }
        }

        /// <summary>
        /// header is always constructed, while customer, rows and integrations may be null, and
        /// each use of them checks for that first.
        /// </summary>
        public FattureDb header = new FattureDb();
        public ClientiDb customer;
        public IList<FatRowDb> rows;
        public IList<FatIntegrazioniDb> integrations;
    }
}
