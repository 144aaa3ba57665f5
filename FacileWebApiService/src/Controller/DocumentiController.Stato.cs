/*
 * Runs the state actions on documents held in admin.fatture2: recalculating totals, clearing the
 * lock flag, checking and saving a document (Stampa), cancelling it, and closing an order. Each
 * action opens its own ODBC connection and shares one OdbcCommand across the FattureDb, ClientiDb
 * and check helpers it calls. Every reply is a FacileJson envelope whose Data list is created only
 * on the first added record, with RecordsTotal counting those records. After each FattureDb.Write
 * the record is read again with FattureDb.Search, so the reply holds what the database now has.
 * Every method has the same catch chain: RsaException, OdbcException and other errors become a 500
 * response carrying an RsaResponse, and an HttpResponseException raised inside the try is logged
 * and rethrown unchanged.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;

namespace FacileWebApiService.Controller
{
    public partial class DocumentiController : RsaApiController
    {

        /// <summary>
        /// Looks up each posted document by year, type and number, runs FatCalcola on the copy read
        /// from the database and returns the results. Posted documents that are not found are
        /// skipped without an error.
        /// </summary>
        [HttpPut]
        [Route("api/documenti/recalc")]
        public FacileJson<FattureDb> Recalc([FromBody] FacileJson<FattureDb> value)
        {

            FacileJson<FattureDb> json = new FacileJson<FattureDb>();

            // Only the envelope is checked here; a null Data list fails in the foreach and reaches
            // the generic catch as a 500.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");


            try
            {
                // Index 0 selects the default connection string; ChiudiOrdine passes a year
                // instead when it works on another year.
                using (OdbcConnection cmd = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    cmd.Open();
                    OdbcCommand odbcCmd = new OdbcCommand() { Connection = cmd };


                    foreach (FattureDb x in value.Data)
                    {

                        FattureDb temp = x;
                        // The document is read without a write lock, and FatCalcola's result is
                        // only returned, never written here.
                        if (FattureDb.Search(ref odbcCmd, x.fat_anno, x.fat_tipo, x.fat_n_doc, ref temp, writeLock: false))
                        {
                            // Totals are computed on the database copy, so values posted by the
                            // client other than the key fields are not used.
                            temp.FatCalcola(odbcCmd);

                            // When no posted document is found, Data stays null and RecordsTotal
                            // stays 0.
                            if (json.Data == null)
                                json.Data = new List<FattureDb>();

                            json.Data.Add(temp);
                            json.RecordsTotal++;
                        }

                    }

                    cmd.Close();
                }
            }
            catch (RsaException r) // errori logici
            {
                // The three trailing nulls are the warning, error and credit lists, which only
                // Stampa fills.
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, r.GetError(), r.Message, r.GetStackTrace(), null, null, null);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException dbex) // errori di DB ODBC
            {
                // Stays 0 when the driver supplies no error records, so the response always
                // carries a numeric code.
                int odbcerrCode = 0;

                // leggo codice vendor se esiste
                if (dbex.Errors.Count > 0)
                    odbcerrCode = dbex.Errors[0].NativeError;

                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, odbcerrCode, dbex.Message, dbex.StackTrace, null, null, null);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                // se gestito internamente lascio proseguire...
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                // Exceptions thrown inside a catch clause are not caught by the sibling clauses of
                // the same try, so this clause sees only HttpResponseExceptions raised in the try
                // body. Without it, the generic clause below would wrap them in a new 500.
                throw;
            }
            catch (Exception ex)
            {
                // errori non previsti e non gestiti...
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return json;
        }



        /// <summary>
        /// Sets fat_locked to 0 on the matching document, then reads the row back and returns it.
        /// </summary>
        [HttpPut]
        [Route("api/documenti/unlock/{anno}/{tipo}/{numdoc}")]
        public FacileJson<FattureDb> Unlock(int anno, Int16 tipo, int numdoc)
        {

            FacileJson<FattureDb> json = new FacileJson<FattureDb>();

            try
            {
                using (OdbcConnection cmd = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    cmd.Open();


                    // The UPDATE runs whether or not a row matches; when none does, nothing fails
                    // and the SELECT below returns no rows, leaving Data null.
                    string sql = string.Format("UPDATE admin.fatture2 SET fat_locked = 0 WHERE fat_anno = {0} AND fat_tipo = {1} AND fat_n_doc = {2}", anno, tipo, numdoc);
                    OdbcCommand odbcCmd = new OdbcCommand() { Connection = cmd, CommandText = DbUtils.QueryAdapt(sql) };

                    odbcCmd.ExecuteNonQuery();

                    sql = string.Format("SELECT * FROM admin.fatture2 WHERE fat_anno = {0} AND fat_tipo = {1} AND fat_n_doc = {2}", anno, tipo, numdoc);

                    // The same command object is reused for the read; QueryAdapt is given a second
                    // argument here, as in ChiudiOrdine's read.
                    odbcCmd.CommandText = DbUtils.QueryAdapt(sql, 1);

                    OdbcDataReader myRead = odbcCmd.ExecuteReader();

                    while (myRead.Read())
                    {
                        FattureDb record = new FattureDb();
                        // The record is initialized before SqlRead fills it, so fields that the
                        // read skips, including those in GetJoinExcludeFields, keep their
                        // initialized values.
                        DbUtils.Initialize(ref record, false);

                        DbUtils.SqlRead(ref myRead, ref record, FattureDb.GetJoinExcludeFields(), false);

                        if (json.Data == null)
                            json.Data = new List<FattureDb>();

                        json.Data.Add(record);
                        json.RecordsTotal++;
                    }

                    // The reader is closed before the connection so the command is free if more
                    // statements are added after it.
                    myRead.Close();

                    cmd.Close();
                }
            }
            catch (RsaException r) // errori logici
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, r.GetError(), r.Message, r.GetStackTrace(), null, null, null);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException dbex) // errori di DB ODBC
            {
                int odbcerrCode = 0;

                // leggo codice vendor se esiste
                if (dbex.Errors.Count > 0)
                    odbcerrCode = dbex.Errors[0].NativeError;

                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, odbcerrCode, dbex.Message, dbex.StackTrace, null, null, null);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                // se gestito internamente lascio proseguire...
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // errori non previsti e non gestiti...
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return json;
        }



        /// <summary>
        /// Takes exactly one document, runs the lock check and the optional checks, and, only when
        /// its status is vDocStatusAcquisito, validates it, computes totals, saves it and reads it
        /// back. Problems are collected in three lists that reach the client through the
        /// RsaException handler.
        /// </summary>
        [HttpPut]
        [Route("api/documenti/stampa/{check}")]
        public FacileJson<FattureDb> Stampa(bool check, [FromBody] FacileJson<FattureDb> value)
        {

            
            //PREGRESSO
            // Il framework copre gia questo caso :
            if (value == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");

            //PREGRESSO
            // Il framework copre gia questo caso :
            if (value.Data == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");

            //PREGRESSO
            // Il framework copre gia questo caso :
            if (value.RecordsTotal != 1)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Numero record diverso da 1");

            //PREGRESSO
            // Il framework copre gia questo caso :
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non corrispondente");


            // These guards run outside the try, so their HttpResponseExceptions go straight to the
            // framework without being logged.
            FacileJson<FattureDb> json = new FacileJson<FattureDb>();

            // Each list stays null until a check adds to it, and the save below goes ahead only
            // when all three are still null.
            List<string> elencoErrori = null;
            List<string> elencoAvvertimenti = null;
            List<string> elencoFido = null;

            try
            {
                using (OdbcConnection cmd = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    cmd.Open();

                    OdbcCommand odbcCmd = new OdbcCommand() { Connection = cmd };

                    // Safe to index because the guards above require exactly one record and a
                    // matching Data count.
                    FattureDb record = value.Data[0];

                    // A locked document stops the call before any check or write takes place.
                    if (CheckLock( record )) {
                        throw new RsaException(RsaException.DocLockedMsg, RsaException.DocLockedErr);
                    }

                    // With check false, the existence and price checks are skipped and add no
                    // warnings.
                    if (check)
                    {
                        CheckEsistenza(ref odbcCmd, record, ref elencoAvvertimenti);
                        CheckPrices(ref odbcCmd, record, ref elencoAvvertimenti);
                    }


                    // For these document types the payment type becomes mandatory below. vFatFpr
                    // joins them only when the dit_mov_fpf option is on.
                    bool splitPayment = (record.fat_tipo == DbDefaults.vFatDdt ||
                       record.fat_tipo == DbDefaults.vFatFat ||
                       record.fat_tipo == DbDefaults.vFatCor ||
                       record.fat_tipo == DbDefaults.vFatNdc);


                    if (record.fat_tipo == DbDefaults.vFatFpr)
                        if (DbUtils.GetImpoOptions().dit_mov_fpf == true)
                            splitPayment = true;



                    if (splitPayment)
                    {
                        // The error list is created here so the RsaException handler can return
                        // the message; fat_pag 0 with any other status passes.
                        if ((record.fat_pag == 0 && record.fat_status == DbDefaults.vDocStatusAcquisito))
                        {
                            elencoErrori = new List<string>();
                            elencoErrori.Add("Indicare il tipo di pagamento !");
                            throw new RsaException(RsaException.PreSaveCheckMsg, RsaException.PreSaveCheckErr);
                        }
                    }


                    // Verifica esistenza del cliente nelle anagrafiche
                    if (record.fat_rel == 0 && check )
                    {
                        // This customer lookup runs only when check is true and fat_rel is 0; a
                        // missing customer is a hard error, while a customer with a cessation date
                        // only adds a warning.
                        ClientiDb temp = new ClientiDb();
                        if (!ClientiDb.Search(ref odbcCmd, record.fat_inte, ref temp))
                            throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                        else
                            if (temp.cli_data_cessazione != null)
                        {
                            // The list is created lazily so that null keeps meaning "no warnings"
                            // in the check before the save.
                            if (elencoAvvertimenti == null)
                                elencoAvvertimenti = new List<string>();

                            elencoAvvertimenti.Add("Il cliente selezionato risulta non più attivo !");
                        }
                    }


                    // With any other status, nothing is validated or written: the posted record is
                    // returned as received, and warnings gathered above do not stop the call.
                    if (record.fat_status == DbDefaults.vDocStatusAcquisito)
                    {

                        // Check fills elencoErrori and returns false to stop the save.
                        if (!Check(record, ref elencoErrori))
                        {
                            throw new RsaException(RsaException.PreSaveCheckMsg, RsaException.PreSaveCheckErr);
                        }

                        // For document types other than these five codes, the split-payment flag
                        // is taken from the accounting causale when fat_con is set and found.
                        // Otherwise the posted value is kept.
                        if ((record.fat_tipo != 6) && (record.fat_tipo != 7) && (record.fat_tipo != 9) && (record.fat_tipo != 11) && (record.fat_tipo != 15))
                        {
                            CauContDb cauCont = new CauContDb();
                            if (record.fat_con != 0 && CauContDb.Search(ref odbcCmd, record.fat_con, ref cauCont))
                            {
                                // The flag is set before FatCalcola and Write run, so it is stored
                                // together with the new totals.
                                record.fat_split_payment = cauCont.cac_split_payment;
                            }
                        }

                        // Calcola i totali
                        record.FatCalcola(odbcCmd);

                        // The credit check needs fat_tot_pagare, so it must run after FatCalcola;
                        // the status test repeats the enclosing condition.
                        if (record.fat_status == DbDefaults.vDocStatusAcquisito && record.fat_rel == 0 && (record.fat_tipo != 6) && (record.fat_tipo != 7) & check )
                        {
                            ClientiDb cl = new ClientiDb();
                            if (!ClientiDb.Search(ref odbcCmd, record.fat_inte, ref cl))
                                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

                            // elencoFido is passed by reference, so it stays null unless this
                            // call sets it. A non-null list stops the save at the check below.
                            CheckFidoCliente(ref odbcCmd, cl.cli_codice, cl.cli_scoperto, record.fat_tot_pagare, ref elencoFido );
                        }


                        // Warnings block the save just like errors, so a client must fix or accept
                        // them with check false before the document is written.
                        if (elencoFido != null || elencoErrori != null || elencoAvvertimenti != null)                           
                        {
                            throw new RsaException(RsaException.PreSaveCheckMsg, RsaException.PreSaveCheckErr);
                        }


                        /// salvo i dati sul database
                        Int16 fat_status = 1;
                        // Write receives the fixed status value 1 by reference rather than the
                        // record's current status.
                        FattureDb.Write(ref odbcCmd, DbMessage.DB_UPDATE, ref record, ref fat_status);


                        // rileggo record dopo eventuali trigger oppure passo variabili out as ref .....
                        if (!FattureDb.Search(ref odbcCmd, record.fat_anno, record.fat_tipo, record.fat_n_doc, ref record, true))
                            throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

                    } // chiusura fat_status = acquisito



                    // When the status is not acquisito, this is the posted record itself.
                    if (json.Data == null)
                        json.Data = new List<FattureDb>();

                    json.Data.Add(record);
                    json.RecordsTotal++;

                    cmd.Close();
                }
            }
            catch (RsaException r) // errori logici
            {
                // Only this handler passes the three lists back, so every collected warning, error
                // and credit message reaches the client through an RsaException.
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, r.GetError(), r.Message, r.GetStackTrace(), elencoAvvertimenti, elencoErrori, elencoFido);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException dbex) // errori di DB ODBC
            {
                int odbcerrCode = 0;

                // leggo codice vendor se esiste
                if (dbex.Errors.Count > 0)
                    odbcerrCode = dbex.Errors[0].NativeError;

                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, odbcerrCode, dbex.Message, dbex.StackTrace, null, null, null);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                // se gestito internamente lascio proseguire...
                Serilog.Log.Error("Generata HttpResponseException non gestita : "+ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // errori non previsti e non gestiti...
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return json;
        }



        // PUT ANNULLA DOCUMENTO
        [HttpPut]        
        [Route("api/documenti/annulla/{anno}/{tipo}/{numdoc}")]
        [Route("api/documenti/annulla/{anno}/{tipo}/{numdoc}/{check}")]
        public FacileJson<FattureDb> Annulla(int anno, Int16 tipo, int numdoc, bool check = true)
        {

            // Marks a document as vDocStatusAnnullato. With check true, which is the default and
            // also what the shorter route gives, it first refuses when payments are recorded
            // against the document's due dates.
            FacileJson<FattureDb> json = new FacileJson<FattureDb>();

            try
            {
                using (OdbcConnection cmd = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    cmd.Open();

                    OdbcCommand odbcCmd = new OdbcCommand() { Connection = cmd };

                    FattureDb record = new Models.FattureDb();
                    // The record read here is the one written below; no lock check is made before
                    // cancelling.
                    if (!FattureDb.Search(ref odbcCmd, anno, tipo, numdoc, ref record))
                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                                        


                    if (check)
                    {
                        // TestScadenze returns an amount, and any value that TestIfZero does not
                        // treat as zero blocks the cancellation.
                        double scadenze = TestScadenze(ref odbcCmd, record);
                        if ( ! scadenze.TestIfZero() )
                        {
                            // Type 10 uses the word "pagamenti" in the message; every other type
                            // uses "incassi".
                            string incassi = record.fat_tipo == 10 ? "pagamenti" : "incassi";
                            // The amount is formatted with the current culture's currency format;
                            // for example, 150.5 appears as that culture's rendering of 150.50 in
                            // the message.
                            throw new RsaException(string.Format("Per il documento risultano già {0} per {1:C} Euro.\nSe continui con l' operazione e non ristampi il documento, devi correggere manualmente lo scadenzario.", incassi, scadenze), RsaException.IncassiErr);
                        }
                    }

                                      

                    Int16 fat_status = DbDefaults.vDocStatusAnnullato;
                    // Write receives the cancelled status by reference, while the other fields are
                    // those read from the database.
                    FattureDb.Write(ref odbcCmd, DbMessage.DB_UPDATE, ref record, ref fat_status);

                    // rileggo record dopo eventuali trigger oppure passo variabili out as ref .....
                    if (!FattureDb.Search(ref odbcCmd, record.fat_anno, record.fat_tipo, record.fat_n_doc, ref record, true))
                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);


                    if (json.Data == null)
                        json.Data = new List<FattureDb>();

                    json.Data.Add(record);

                    json.RecordsTotal++;

                    cmd.Close();
                }
            }
            catch (RsaException r) // errori logici
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, r.GetError(), r.Message, r.GetStackTrace(), null, null, null);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException dbex) // errori di DB ODBC
            {
                int odbcerrCode = 0;

                // leggo codice vendor se esiste
                if (dbex.Errors.Count > 0)
                    odbcerrCode = dbex.Errors[0].NativeError;

                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, odbcerrCode, dbex.Message, dbex.StackTrace, null, null, null);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                // se gestito internamente lascio proseguire...
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // errori non previsti e non gestiti...
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return json;
        }




        // PUT CHIUSURA ORDINE
        [HttpPut]
        [Route("api/documenti/chiudi_ordine/{anno}/{tipo}/{numdoc}")]
        public FacileJson<FattureDb> ChiudiOrdine(int anno, Int16 tipo, int numdoc)
        {
 
            FacileJson<FattureDb> json = new FacileJson<FattureDb>();

            try
            {
                // Only the two order types vFatOci and vFatOcf can be closed; any other type falls
                // to the default case and gets an RsaException.
                switch (tipo)
                {
                    case DbDefaults.vFatOci:
                    case DbDefaults.vFatOcf:

                        // The connection index is 0 when the requested year equals dit_anno from
                        // the options, and otherwise the year itself.
                        using (OdbcConnection cmd = new OdbcConnection(DbUtils.GetConnectionString((anno == DbUtils.GetImpoOptions().dit_anno ? 0: anno))))
                        {
                            cmd.Open();

                            OdbcCommand odbcCmd = new OdbcCommand() { Connection = cmd };

                            // The ORDER BY matters only if several rows match; the loop below
                            // keeps the last row read.
                            odbcCmd.CommandText = DbUtils.QueryAdapt(string.Format(@"SELECT * FROM admin.fatture2 WHERE fat_anno = {0} AND fat_tipo = {1} AND fat_n_doc = {2} ORDER BY fat_anno, fat_tipo, fat_n_doc", anno, tipo, numdoc), 1);

                            bool Found = false;
                            FattureDb record = new Models.FattureDb();

                            OdbcDataReader myRead = odbcCmd.ExecuteReader();
                            // Each row re-initializes the same record before reading into it, so
                            // fields left over from an earlier row do not remain.
                            while (myRead.Read())
                            {
                                Found = true;
                                DbUtils.Initialize(ref record, false);
                                DbUtils.SqlRead(ref myRead, ref record, FattureDb.GetJoinExcludeFields(), false);
                            }
                            myRead.Close();

                            // Found stays false when no row matches; the write is skipped and the
                            // client gets a not-found error.
                            if (!Found)
                                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);


                            // The current status is passed unchanged, and DB_CHIUDI tells Write
                            // which operation to perform.
                            Int16 fat_status = record.fat_status;
                            // The re-read after this write passes no fifth argument, unlike the
                            // re-reads in Stampa and Annulla.
                            FattureDb.Write(ref odbcCmd, DbMessage.DB_CHIUDI, ref record, ref fat_status);

                            // rileggo record dopo eventuali trigger oppure passo variabili out as ref .....
                            if (!FattureDb.Search(ref odbcCmd, record.fat_anno, record.fat_tipo, record.fat_n_doc, ref record))
                                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

                            if (json.Data == null)
                                json.Data = new List<FattureDb>();

                            json.Data.Add(record);

                            json.RecordsTotal++;

                            cmd.Close();
                        }

                        break;

                    default:
                        // Thrown inside the try, so it reaches the RsaException handler and
                        // returns as a 500 with the invalid-type error.
                        throw new RsaException(RsaException.InvalidTipoDocMsg, RsaException.InvalidTipoDocErr);
                }

            }
            catch (RsaException r) // errori logici
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, r.GetError(), r.Message, r.GetStackTrace(), null, null, null);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException dbex) // errori di DB ODBC
            {
                int odbcerrCode = 0;

                // leggo codice vendor se esiste
                if (dbex.Errors.Count > 0)
                    odbcerrCode = dbex.Errors[0].NativeError;

                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, odbcerrCode, dbex.Message, dbex.StackTrace, null, null, null);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                // se gestito internamente lascio proseguire...
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // errori non previsti e non gestiti...
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return json;
        }

    }
}
