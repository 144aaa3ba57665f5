/*
 * Receives sales documents, document headers and document rows wrapped in a FacileJson envelope
 * and writes them to an ODBC database through DbUtils.SqlWrite. Each request first checks that the
 * envelope's record count matches its Data list, then opens a connection and reuses one
 * OdbcCommand for every write. Document insertion picks the connection by each document's date
 * year and can first insert a token row. The other endpoints use the connection for year argument
 * 0, and updates and row inserts read each written item back so the response carries stored
 * values. All five endpoints map failures the same way: 400 and 404 responses pass through with
 * their status, while RsaException, OdbcException and any other exception become 500 responses
 * wrapping an RsaResponse.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.ViewModel;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Web.Http;
using System.Web.Http.Cors;
using Serilog;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Servizi REST per documenti di vendita Facile.Ware
    /// </summary>
    /// 
    /// <example>
    /// <para>
    /// <code>
    /// using System;
    /// using System.Collections.Generic;
    /// using System.Text;
    /// using FacileWebApiService.Models;
    /// using Facile.RestService.Client;
    ///
    ///
    /// FatClient my_fat_client = new FatClient("https://my_server_host", "my_username", "my_password", "my_api_key");
    ///
    /// FacileJson&lt;FattureDb&gt; my_documents;
    /// try
    /// {
    ///     // visualizza tutti i documenti di vendita
    ///     my_documents = my_fat_client.Doc.Get();
    ///     Console.WriteLine("I recordset estratti: {0}", my_documents.RecordsTotal);
    /// }
    /// catch (FacException e)
    /// {
    ///     // visualizza l'errore
    ///     Console.WriteLine("{0}: {1}", e.ErrNum, e.Msg);
    ///     FacileJson&lt;string&gt; my_stack_trace = e.StackTrace;
    ///     if (my_stack_trace == null)
    ///         return;
    ///     else
    ///     {
    ///         foreach (var riga in my_stack_trace.Data)
    ///             Console.WriteLine("    Stack: " + riga);
    ///     }
    ///     
    /// }
    /// </code>
    /// </para>
    /// </example>
    public partial class DocumentiController : RsaApiController
    {

        /// <summary>
        /// Inserisce i documenti nel database (POST).
        /// </summary>
        /// 
        /// <returns>
        /// Restituisce un oggetto JSON contenente la lista dei documenti inseriti
        /// che è possibile interpretare con la classe
        /// <see cref="FacileJson{T}">FacileJson</see>.
        /// </returns>
        /// 
        /// <exception cref="System.Web.Http.HttpResponseException">Viene generata da tutti le eccezioni 
        /// riconducibili ad un malfunzionamento del server, a errari SQL
        /// o a errori nell'interpretazione dei parametri HTTP da parte del server.
        /// La proprietà Response della eccezione restituisce un ogetto JSON
        /// che è possibile interpretare con la classe
        /// <see cref="RsaResponse">RsaResponse</see>.
        /// </exception>
        [HttpPost]
        [Route("api/documenti/adddoc")]
        [Route("api/documenti/adddoc/{token}")]
        public FacileJson<Documenti> AddDoc([FromBody] FacileJson<Documenti> value, string token = null)
        {
            // The three envelope checks run before the try block, so their 400 responses go
            // straight to the client without passing through the logging handler below.
            if (value == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");

            // RecordsTotal must equal the number of items actually sent: Data with 3 documents and
            // RecordsTotal 2 is refused. An empty Data list with RecordsTotal 0 passes.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                // Finds the smallest (my_anno_in) and largest (my_anno_fi) document-date year, so
                // that one connection per year can be opened below. For example, dates in 2022,
                // 2020 and 2023 give my_anno_in 2020 and my_anno_fi 2023. With an empty Data list
                // both stay 0, and the year loop still runs once with year 0. A document with a
                // null header throws here and ends as a 500 from the generic handler.
                int my_anno_in = 0;
                int my_anno_fi = 0;
                foreach (Documenti doc_in in value.Data) {
                    // Because 0 means "not set yet", the first document initialises the minimum,
                    // and later documents lower it only when their year is smaller.
                    if (my_anno_in == 0
                        || doc_in.header.fat_d_doc.Year < my_anno_in)
                        my_anno_in = doc_in.header.fat_d_doc.Year;
                    if (my_anno_fi != 0)
                    {
                        // Only a strictly greater year replaces the maximum. An equal or smaller
                        // year leaves it unchanged.
                        if (doc_in.header.fat_d_doc.Year <= my_anno_fi)
                            continue;
                    }
                    my_anno_fi = doc_in.header.fat_d_doc.Year;
                }

                // Collects results across all years. Data stays null until the first document is
                // written, so a request that writes nothing returns with Data still null.
                FacileJson<Documenti> my_response_json = new FacileJson<Documenti>();

                // Every year from minimum to maximum is visited, including years with no
                // documents. For 2020 and 2023 the loop opens connections for 2020, 2021, 2022 and
                // 2023, and the inner loop then picks each year's documents.
                for (int anno_fat=my_anno_in; anno_fat <= my_anno_fi; anno_fat++)
                {
                    // Creazione e apertura della connessione.
                    string connString = DbUtils.GetConnectionString(anno_fat);
                    // The connection string is chosen per year, and the using block disposes the
                    // connection even when a validation throw leaves the loop early.
                    using (OdbcConnection conn = new OdbcConnection(connString))
                    {
                        conn.Open();

                        // Creazione del comando SQL
                        OdbcCommand SqlCmd = new OdbcCommand { Connection = conn };
                        // The token is written through each year's connection before that year's
                        // documents. With several years in range the token insert therefore runs
                        // once per year, and it has already been written if a later document fails
                        // validation.
                        if (!String.IsNullOrWhiteSpace(token))
                        {
                            TokensDb tok = new TokensDb();
                            tok.tok_codice = token.Trim();
                            try {
                                object my_tok_msg = null;
                                DbUtils.SqlWrite(ref SqlCmd, TokensDb.Write, DbMessage.DB_INSERT, ref tok, ref my_tok_msg, false, false);
                            }
                            catch (Exception)
                            {
                                // Any exception from the token insert, whatever its cause, becomes
                                // a 400 "token already used". This HttpResponseException then goes
                                // through the matching handler below, which logs it and rethrows
                                // it unchanged.
                                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Token già utilizzato");
                            }
                        }
                        
                        // Scrittura sul database
                        foreach (Documenti doc_in in value.Data) {
                            // Each document is written only in the pass for its own date year, so
                            // it goes through that year's connection.
                            if (doc_in.header.fat_d_doc.Year != anno_fat)
                                continue;

                            // A missing year (0) defaults to the year of the document date: a date
                            // in 2023 gives fat_anno 2023. A non-zero fat_anno is kept even if it
                            // differs from the date year, while the connection is still chosen by
                            // the date.
                            if (doc_in.header.fat_anno == 0)
                                doc_in.header.fat_anno = doc_in.header.fat_d_doc.Year;

                            // Customer data is optional. When present, it is normalised in place
                            // on the request object and then validated. A null customer skips
                            // every check.
                            if (doc_in.customer != null)
                            {
                                // The ?. operator keeps null fields null, and the others are
                                // trimmed and uppercased. PEC and e-mail are the only fields
                                // lowercased instead. Uppercasing first lets "f", "g" and "it"
                                // match the comparisons below.
                                doc_in.customer.cli_rag_soc1 = doc_in.customer.cli_rag_soc1?.Trim().ToUpper();
                                doc_in.customer.cli_rag_soc2 = doc_in.customer.cli_rag_soc2?.Trim().ToUpper();
                                doc_in.customer.cli_pers = doc_in.customer.cli_pers?.Trim().ToUpper();
                                doc_in.customer.cli_codfis = doc_in.customer.cli_codfis?.Trim().ToUpper();
                                doc_in.customer.cli_piva = doc_in.customer.cli_piva?.Trim().ToUpper();
                                doc_in.customer.cli_indirizzo = doc_in.customer.cli_indirizzo?.Trim().ToUpper();
                                doc_in.customer.cli_citta = doc_in.customer.cli_citta?.Trim().ToUpper();
                                doc_in.customer.cli_cap = doc_in.customer.cli_cap?.Trim().ToUpper();
                                doc_in.customer.cli_prov = doc_in.customer.cli_prov?.Trim().ToUpper();
                                doc_in.customer.cli_naz = doc_in.customer.cli_naz?.Trim().ToUpper();
                                doc_in.customer.cli_pec = doc_in.customer.cli_pec?.Trim().ToLower();
                                doc_in.customer.cli_cod_ipa = doc_in.customer.cli_cod_ipa?.Trim().ToUpper();
                                doc_in.customer.cli_cod_destinatario = doc_in.customer.cli_cod_destinatario?.Trim().ToUpper();
                                doc_in.customer.cli_email = doc_in.customer.cli_email?.Trim().ToLower();

                                // This check must come before the ones that call
                                // cli_pers.CompareTo, which would throw on a null value. The
                                // checks run in this order and the first failure throws a 400.
                                // Documents handled earlier in the request have already gone
                                // through SqlWrite by then.
                                if (String.IsNullOrWhiteSpace(doc_in.customer.cli_pers))
                                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Persona Fisica/Giuridica Cliente non presente");

                                if (String.IsNullOrWhiteSpace(doc_in.customer.cli_rag_soc1))
                                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Ragione Sociale/Cognome Cliente non presente");

                                // A first name is required only when cli_pers is "F". Any other
                                // value, including "G", skips this check.
                                if (String.IsNullOrWhiteSpace(doc_in.customer.cli_rag_soc2)
                                    && doc_in.customer.cli_pers.CompareTo("F") == 0)
                                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Nome Cliente non presente");

                                // The fiscal code is required only for "F" customers whose country
                                // is "IT". This runs before the country-length check, so a null
                                // country simply makes the comparison unequal and the condition
                                // false.
                                if (String.IsNullOrWhiteSpace(doc_in.customer.cli_codfis)
                                    && doc_in.customer.cli_pers.CompareTo("F") == 0
                                    && String.Compare(doc_in.customer.cli_naz, "IT", StringComparison.CurrentCulture) == 0)
                                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Codice Fiscale Cliente non presente");

                                // The VAT number is required only when cli_pers is "G".
                                if (String.IsNullOrWhiteSpace(doc_in.customer.cli_piva)
                                    && doc_in.customer.cli_pers.CompareTo("G") == 0)
                                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Partita IVA Cliente non presente");

                                if (String.IsNullOrWhiteSpace(doc_in.customer.cli_indirizzo))
                                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Indirizzo Cliente non presente");

                                if (String.IsNullOrWhiteSpace(doc_in.customer.cli_citta))
                                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Città Cliente non presente");

                                if (String.IsNullOrWhiteSpace(doc_in.customer.cli_cap))
                                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Cap Cliente non presente");

                                // The province is required only when the country is "IT". Foreign
                                // customers may leave it empty.
                                if (String.IsNullOrWhiteSpace(doc_in.customer.cli_prov)
                                    && String.Compare(doc_in.customer.cli_naz, "IT", StringComparison.CurrentCulture) == 0)
                                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Provincia Cliente non presente");

                                // After trimming, the country must be exactly two characters: "IT"
                                // passes, while "ITA" or an all-blank value fails.
                                if (String.IsNullOrWhiteSpace(doc_in.customer.cli_naz)
                                    || doc_in.customer.cli_naz.Length != 2)
                                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Nazione Cliente non presente o non valida");

                                // Any one of the three channels is enough. The next two checks
                                // then only validate the length of the codes that are present.
                                if (String.IsNullOrWhiteSpace(doc_in.customer.cli_pec) // Se PEC non impostata
                                    && String.IsNullOrWhiteSpace(doc_in.customer.cli_cod_ipa) // e IPA non impostata
                                    && String.IsNullOrWhiteSpace(doc_in.customer.cli_cod_destinatario)) // e Cod Dest non impostata
                                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Indicare uno tra cod. destinatario, codice IPA o pec del Cliente");

                                // A present IPA code must be exactly 6 characters after trimming.
                                // For example, "ABCDEF" passes and "ABCDE" fails.
                                if (!String.IsNullOrWhiteSpace(doc_in.customer.cli_cod_ipa)
                                    && doc_in.customer.cli_cod_ipa.Length != 6)
                                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Codice IPA Cliente non valido");

                                // A present recipient code must be exactly 7 characters after
                                // trimming. For example, "ABCDEFG" passes and "ABCDEF" fails.
                                if (!String.IsNullOrWhiteSpace(doc_in.customer.cli_cod_destinatario)
                                    && doc_in.customer.cli_cod_destinatario.Length != 7)
                                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Codice Destinatario Cliente non valido");
                            }

                            // SqlWrite receives the shared command and the document by reference,
                            // so whatever object it leaves in my_doc_add is what goes into the
                            // response. my_msg is not read afterwards.
                            object my_msg = null;
                            Documenti my_doc_add = doc_in;
                            DbUtils.SqlWrite(ref SqlCmd, Documenti.Write, DbMessage.DB_INSERT, ref my_doc_add, ref my_msg, true, false);
                            // The list is created on the first successful write.
                            if (my_response_json.Data == null)
                                my_response_json.Data = new List<Documenti>();
                            my_response_json.Data.Add(my_doc_add);
                            // RecordsTotal is incremented together with each Add, so it tracks the
                            // number of documents returned.
                            my_response_json.RecordsTotal++;
                        }

                        conn.Close();
                    }
                }

                // Reached only when every year pass completes. Any throw inside the loops ends in
                // one of the handlers below instead.
                return my_response_json;

            }
            catch (RsaException e)
            {
                // An RsaException keeps its own error code and stack trace in the 500 body.
                RsaResponse my_response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, my_response);
            }
            catch (OdbcException e)
            {
                // ODBC failures report the native code of the first driver error, or 0 when the
                // error collection is empty.
                int MyErr = 0;
                if (e.Errors.Count > 0)
                    MyErr = e.Errors[0].NativeError;
                RsaResponse my_response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, MyErr, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, my_response);
            }
            catch (HttpResponseException e)
            {
                // This handler must stay ahead of the generic Exception handler. It lets the 400
                // responses thrown inside the try keep their status after being logged, instead of
                // being rewrapped as 500.
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                // Anything else, such as a NullReferenceException from a document without header,
                // becomes a 500 with error code 0.
                RsaResponse my_response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, my_response);
            }
        }


        /// <summary>
        /// Aggiorna il documento nel database.
        /// </summary>
        /// <param name="value">Oggetto di <see cref="FattureDb"/> da aggiornare.</param>
        /// 
        /// <returns>
        /// Restituisce un oggetto JSON contenente i documenti aggiornati
        /// che è possibile interpretare con la classe
        /// <see cref="FacileJson{T}">FacileJson</see>.
        /// </returns>
        /// 
        /// <exception cref="System.Web.Http.HttpResponseException">Viene generata da tutti le eccezioni 
        /// riconducibili ad un malfunzionamento del server, a errari SQL
        /// o a errori nell'interpretazione dei parametri HTTP da parte del server.
        /// La proprietà Response della eccezione restituisce un ogetto JSON
        /// che è possibile interpretare con la classe
        /// <see cref="RsaResponse">RsaResponse</see>.
        /// </exception>
        [HttpPut]
        public FacileJson<FattureDb> Put([FromBody] FacileJson<FattureDb> value)
        {
            // These are the same envelope checks as in AddDoc, and they also sit outside the try.
            if (value == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            // Declared outside the try so it can be returned after the handlers. Every handler
            // rethrows, so the final return is reached only on success.
            FacileJson<FattureDb> my_response_json = new FacileJson<FattureDb>();

            try
            {
                // Creazione e apertura della connessione.
                string connString = DbUtils.GetConnectionString(0);
                // Put always uses the connection string for year argument 0. Unlike AddDoc, it
                // does not choose the connection from the document year.
                using (OdbcConnection conn = new OdbcConnection(connString))
                {
                    conn.Open();

                    // Creazione del comando SQL
                    OdbcCommand SqlCmd = new OdbcCommand { Connection = conn };
                    
                    // Scrittura sul database
                    foreach (FattureDb doc_in in value.Data)
                    {
                        // dbwrite_error receives the write status from SqlWrite, but it is not
                        // read afterwards.
                        short dbwrite_error = 0;
                        FattureDb doc_wrt = doc_in;

                        // Controllo dati documento
                        List<String> doc_errs = null;
                        // Check fills doc_errs, but only the fixed PreSaveCheck message and code
                        // reach the client, as a 500 through the RsaException handler. A failing
                        // document stops the loop, and the documents before it have already been
                        // updated.
                        if (!Check(doc_in, ref doc_errs))
                            throw new RsaException(RsaException.PreSaveCheckMsg, RsaException.PreSaveCheckErr);

                        // Attenzione! Per alcuni tipi documento
                        // gli importi documento e le aliquote IVA non vengono ricalcolati
                        if (doc_in.fat_tipo != 7
                            && doc_in.fat_tipo != 9
                            && doc_in.fat_tipo != 6
                            && doc_in.fat_tipo != 11
                            && doc_in.fat_tipo != 15)
                        {
                            // Recalculation needs an accounting cause. With fat_con 0, or a code
                            // that CauContDb.Search cannot find, the amounts are written as
                            // received. Otherwise the cause's split-payment flag is copied onto
                            // the document before FatCalcola runs, so the calculation sees it.
                            CauContDb cau_cont_to_use = new CauContDb();
                            if (doc_wrt.fat_con != 0
                                && CauContDb.Search(ref SqlCmd, doc_wrt.fat_con, ref cau_cont_to_use))
                            {
                                doc_wrt.fat_split_payment = cau_cont_to_use.cac_split_payment;
                                doc_wrt.FatCalcola(SqlCmd);
                            }
                        }
                        // This SqlWrite overload takes no SqlCmd, unlike the one used in AddDoc.
                        DbUtils.SqlWrite(FattureDb.Write, DbMessage.DB_UPDATE, ref doc_wrt, ref dbwrite_error, false);
                        // The document is read back by year, type and number into doc_wrt, so the
                        // response carries the stored values. If the search finds nothing, the
                        // document is left out of the response, and RecordsTotal can end below the
                        // input count.
                        if(FattureDb.Search(ref SqlCmd, doc_wrt.fat_anno, doc_wrt.fat_tipo, doc_wrt.fat_n_doc, ref doc_wrt, true, false))
                        {
                            if (my_response_json.Data == null)
                                my_response_json.Data = new List<FattureDb>();
                            my_response_json.Data.Add(doc_wrt);
                            my_response_json.RecordsTotal++;
                        }
                    }
                    conn.Close();
                }
            }
            catch (RsaException e)
            {
                // An RsaException from Check or FatCalcola arrives here and is returned as a 500
                // carrying its own code.
                RsaResponse my_response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, my_response);
            }
            catch (OdbcException e)
            {
                int MyErr = 0;
                if (e.Errors.Count > 0)
                    MyErr = e.Errors[0].NativeError;
                RsaResponse my_response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, MyErr, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, my_response);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse my_response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, my_response);
            }

            return my_response_json;
        }


        /// <summary>
        /// Inserisci gli articoli del documento di vendita.
        /// </summary>
        /// 
        /// <param name="value">Oggetti <see cref="FatRowDb">FatRowDb</see>
        /// da inserire nel database.</param>
        /// 
        /// <returns>
        /// Restituisce un oggetto JSON contenente gli articoli inseriti
        /// che è possibile interpretare con la classe
        /// <see cref="FacileJson{T}">FacileJson</see>.
        /// </returns>
        /// 
        /// <exception cref="System.Web.Http.HttpResponseException">Viene generata da tutti le eccezioni 
        /// riconducibili ad un malfunzionamento del server, a errari SQL
        /// o a errori nell'interpretazione dei parametri HTTP da parte del server.
        /// La proprietà Response della eccezione restituisce un ogetto JSON
        /// che è possibile interpretare con la classe
        /// <see cref="RsaResponse">RsaResponse</see>.
        /// </exception>
        [HttpPost]
        [Route("api/documenti/insertrows")]
        [Route("api/documenti/addrows")]
        public FacileJson < FatRowDb > InsertRows([FromBody] FacileJson<FatRowDb> value)
        {
            // These are the same envelope checks as the other write endpoints, run outside the
            // try.
            if (value == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            FacileJson<FatRowDb> my_response_json = new FacileJson<FatRowDb>();

            try
            {
                // Creazione e apertura della connessione.
                string connString = DbUtils.GetConnectionString(0);
                using (OdbcConnection conn = new OdbcConnection(connString))
                {
                    conn.Open();

                    // Creazione del comando SQL
                    OdbcCommand SqlCmd = new OdbcCommand { Connection = conn };
                    
                    // Scrittura sul database
                    foreach (FatRowDb rig_item in value.Data)
                    {
                        // my_serial is passed to SqlWrite by reference but not read afterwards.
                        SerialParam my_serial = null;
                        FatRowDb rig_item_wrt = rig_item;

                        // A row without a document number is refused with a 400 only when it is
                        // the only row. In a batch it is skipped, so it reaches neither the
                        // database nor the response. For example, three rows where one has
                        // rig_n_doc 0 return at most two rows.
                        if(rig_item.rig_n_doc == 0)
                        {
                            if (value.Data.Count == 1)
                                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Numero documento non impostato");
                            else
                                continue;
                        }
                        // Recalc runs on the shared command before the insert, so any values it
                        // sets on the row are part of what SqlWrite inserts.
                        rig_item_wrt.Recalc(ref SqlCmd);
                        DbUtils.SqlWrite(FatRowDb.Write, DbMessage.DB_INSERT, ref rig_item_wrt, ref my_serial, false);
                        // The row is read back by year, type, document number and its insertion
                        // date and time. A row that this five-part key does not find again is left
                        // out of the response.
                        if (FatRowDb.Search(ref SqlCmd, rig_item_wrt.rig_anno, rig_item_wrt.rig_tipo, rig_item_wrt.rig_n_doc,
                            rig_item_wrt.rig_d_ins, rig_item_wrt.rig_t_ins, ref rig_item_wrt, true, false))
                        {
                            if (my_response_json.Data == null)
                                my_response_json.Data = new List<FatRowDb>();
                            my_response_json.Data.Add(rig_item_wrt);
                            my_response_json.RecordsTotal++;
                        }
                    }
                    conn.Close();
                }
            }
            catch (RsaException e)
            {
                RsaResponse my_response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, my_response);
            }
            catch (OdbcException e)
            {
                int MyErr = 0;
                if (e.Errors.Count > 0)
                    MyErr = e.Errors[0].NativeError;
                RsaResponse my_response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, MyErr, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, my_response);
            }
            catch (HttpResponseException e)
            {
                // Here the single-row "document number not set" 400 is logged and rethrown, so it
                // keeps its status.
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse my_response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, my_response);
            }

            return my_response_json;
        }


        /// <summary>
        /// Aggiorna gli articoli del documento di vendita.
        /// </summary>
        /// <param name="value">Oggetti <see cref="FatRowDb"/> da aggiornare.</param>
        /// 
        /// <returns>
        /// Restituisce un oggetto JSON contenente gli articoli aggiornati
        /// che è possibile interpretare con la classe
        /// <see cref="FacileJson{T}">FacileJson</see>.
        /// </returns>
        /// 
        /// <exception cref="System.Web.Http.HttpResponseException">Viene generata da tutti le eccezioni 
        /// riconducibili ad un malfunzionamento del server, a errari SQL
        /// o a errori nell'interpretazione dei parametri HTTP da parte del server.
        /// La proprietà Response della eccezione restituisce un ogetto JSON
        /// che è possibile interpretare con la classe
        /// <see cref="RsaResponse">RsaResponse</see>.
        /// </exception>
        [HttpPut]
        [Route("api/documenti/updaterows")]
        public FacileJson<FatRowDb> UpdateRows([FromBody] FacileJson<FatRowDb> value)
        {
            // These are the same envelope checks as InsertRows, outside the try.
            if (value == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            FacileJson<FatRowDb> my_response_json = new FacileJson<FatRowDb>();

            try
            {
                // Creazione e apertura della connessione.
                string connString = DbUtils.GetConnectionString(0);
                using (OdbcConnection conn = new OdbcConnection(connString))
                {
                    conn.Open();

                    // Creazione del comando SQL
                    OdbcCommand SqlCmd = new OdbcCommand { Connection = conn };

                    // Scrittura sul database
                    foreach (FatRowDb rig_item in value.Data)
                    {
                        SerialParam my_serial = null;
                        // Unlike InsertRows, rows are neither checked for a document number nor
                        // recalculated. Each one is updated exactly as received.
                        FatRowDb rig_item_wrt = rig_item;

                        DbUtils.SqlWrite(FatRowDb.Write, DbMessage.DB_UPDATE, ref rig_item_wrt, ref my_serial, false);
                        // Only rows found again by the five-part key are returned, so the response
                        // can hold fewer rows than were sent.
                        if (FatRowDb.Search(ref SqlCmd, rig_item_wrt.rig_anno, rig_item_wrt.rig_tipo, rig_item_wrt.rig_n_doc,
                            rig_item_wrt.rig_d_ins, rig_item_wrt.rig_t_ins, ref rig_item_wrt, true, false))
                        {
                            if (my_response_json.Data == null)
                                my_response_json.Data = new List<FatRowDb>();
                            my_response_json.Data.Add(rig_item_wrt);
                            my_response_json.RecordsTotal++;
                        }
                    }
                    conn.Close();
                }
            }
            catch (RsaException e)
            {
                RsaResponse my_response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, my_response);
            }
            catch (OdbcException e)
            {
                int MyErr = 0;
                if (e.Errors.Count > 0)
                    MyErr = e.Errors[0].NativeError;
                RsaResponse my_response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, MyErr, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, my_response);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse my_response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, my_response);
            }

            return my_response_json;
        }


        /// <summary>
        /// Cancella il documento dal database.
        /// </summary>
        /// <param name="anno">Anno documento di vendita da cancellare.</param>
        /// <param name="tipo">Tipo documento di vendita da cancellare.</param>
        /// <param name="numdoc">Numero documento di vendita da cancellare.</param>
        /// 
        /// <exception cref="System.Web.Http.HttpResponseException">Viene generata da tutti le eccezioni 
        /// riconducibili ad un malfunzionamento del server, a errari SQL
        /// o a errori nell'interpretazione dei parametri HTTP da parte del server.
        /// La proprietà Response della eccezione restituisce un ogetto JSON
        /// che è possibile interpretare con la classe
        /// <see cref="RsaResponse">RsaResponse</see>.
        /// </exception>
        [HttpDelete]
        [Route("api/documenti/delete/{anno}/{tipo}/{numdoc}")]
        public void Delete(int anno, short tipo, int numdoc)
        {
            // The key comes from the route and there is no body. On success the void result
            // produces an empty response.
            try
            {
                // Creazione e apertura della connessione.
                string connString = DbUtils.GetConnectionString(0);
                using (OdbcConnection conn = new OdbcConnection(connString))
                {
                    conn.Open();

                    // Creazione del comando SQL
                    OdbcCommand SqlCmd = new OdbcCommand { Connection = conn };

                    //Recupera il registro se presente
                    FattureDb t_fatture = new FattureDb();
                    // A missing document gives a 404. The throw is inside the try, so the
                    // HttpResponseException handler logs it and rethrows it with its status.
                    if (!FattureDb.Search(ref SqlCmd, anno, tipo, numdoc, ref t_fatture))
                        throw CreateHttpResponseException(System.Net.HttpStatusCode.NotFound, "Risorsa non trovata");

                    // Cancellazione
                    short del_err = 0;
                    // The record loaded by Search, not one built from the route values, is passed
                    // to the delete. del_err is not read afterwards.
                    DbUtils.SqlWrite(FattureDb.Write, DbMessage.DB_DELETE, ref t_fatture, ref del_err, false);

                    conn.Close();
                }
            }
            catch (RsaException e)
            {
                RsaResponse my_response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, my_response);
            }
            catch (OdbcException e)
            {
                int MyErr = 0;
                if (e.Errors.Count > 0)
                    MyErr = e.Errors[0].NativeError;
                RsaResponse my_response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, MyErr, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, my_response);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                // Errors other than RSA and ODBC ones, including failures while opening the
                // connection, become a 500 with error code 0.
                RsaResponse my_response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, my_response);
            }
        }
    }
}
