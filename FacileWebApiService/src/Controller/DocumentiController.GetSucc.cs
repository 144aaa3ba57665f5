/*
 * Exposes Web API endpoints that read invoice documents, their rows and related customer data from
 * the admin.fatture2 table and its row table over ODBC, and that recalculate totals or change a
 * document's payment code. Each action opens its own connection from DbUtils, builds a query and
 * copies every reader row into a record. Each record goes into a result container whose Data list
 * is created only on the first record, so Data stays null and RecordsTotal 0 when nothing matches.
 * The successor lookup validates an optional register code and, when no later document exists,
 * falls back to a private query that returns the highest-numbered document first. Public actions
 * turn RsaException, OdbcException and any other exception into a 500 response carrying an
 * RsaResponse, while an HttpResponseException is logged and rethrown unchanged.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.ViewModel;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics.Eventing.Reader;
using System.Dynamic;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using Newtonsoft.Json;

namespace FacileWebApiService.Controller
{
    public partial class DocumentiController : RsaApiController
    {
        /// <summary>
        /// Read All Data
        /// </summary>
        /// <returns>La lista completa dei documenti database che soddisfano i parametri di ricerca</returns>
        /// <exception cref="RsaException"></exception>
        /// <exception cref="OdbcException"></exception>
        /// <exception cref="HttpResponseException"></exception>
        [System.Web.Http.Route("api/documenti/getsucc/{anno}/{tipo}/{numdoc}")]
        [System.Web.Http.Route("api/documenti/getsucc/{anno}/{tipo}/{numdoc}/{registro}")]
        [System.Web.Http.HttpGet]
        public FacileJson<FattureDb> GetSucc(int anno, short tipo, int numdoc, string registro=null)
        {
            // VERIFICA CHE I VALORI DI INPUT SIANO CORRETTI
            if (!String.IsNullOrWhiteSpace(registro))
            {
                // The value is trimmed before it is checked, so " AB" becomes "AB". It must then
                // be one or two characters, each an uppercase letter A–Z: "A" and "AB" pass, while
                // "ab", "A1" and "ABC" are rejected with 400. A null or blank value skips all
                // checks and means no register filter.
                registro = registro.Trim();
                if(registro.Length > 2)
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Invalid input value");
                // Indexing position 0 works because a string that is not blank still has at least
                // one character after Trim.
                if (registro[0] < 'A' || registro[0] > 'Z')
                    throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Invalid input value");
                // The second character is checked only when present, so single-letter codes are
                // accepted.
                if(registro.Length > 1)
                {
                    if (registro[1] < 'A' || registro[1] > 'Z')
                        throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Invalid input value");
                }
            }

            // LETTURA DATI
            FacileJson<FattureDb> FD = new FacileJson<FattureDb>();
            // The validation above throws outside this try block, so a bad register reaches the
            // client as a 400 rather than being caught and rewrapped as a 500.
            try
            {
                // The using block disposes the connection even when a query throws; the explicit
                // Close at the end runs only on the normal path.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;
                    // Without a register, the query returns every document of the year and type
                    // numbered after numdoc, in ascending order, so the first element is the
                    // immediate successor. For example, with numdoc 10 and documents 9, 11 and 14
                    // present, Data holds 11 then 14. With a register, GetLastRegNumber adds an
                    // inclusive upper bound on fat_n_doc, so results stay within that register's
                    // numbers.
                    if (String.IsNullOrWhiteSpace(registro))
                        cmd.CommandText = DbUtils.QueryAdapt(String.Format("SELECT * FROM admin.fatture2 WHERE fat_anno = {0} AND fat_tipo = {1} AND fat_n_doc > {2} ORDER BY fat_anno, fat_tipo, fat_n_doc", anno, tipo, numdoc), 1);
                    else
                        cmd.CommandText = DbUtils.QueryAdapt(String.Format("SELECT * FROM admin.fatture2 WHERE fat_anno = {0} AND fat_tipo = {1} AND fat_n_doc > {2} AND fat_n_doc <= {3} ORDER BY fat_anno, fat_tipo, fat_n_doc", anno, tipo, numdoc, DbUtils.GetLastRegNumber(registro)), 1);
                    OdbcDataReader sqlReader = cmd.ExecuteReader();
                    while (sqlReader.Read())
                    {
                        FattureDb record = new FattureDb();           // creo un nuovo record vuoto
                        // Initialize runs before SqlRead, so any field that SqlRead leaves unset
                        // keeps its default value.
                        DbUtils.Initialize(ref record);                     // inizializzo il record con i valori di default
                        DbUtils.SqlRead(ref sqlReader, ref record, FattureDb.GetJoinExcludeFields());
                        // Data is created lazily on the first record, and RecordsTotal is
                        // incremented alongside it. An empty result therefore leaves Data null and
                        // RecordsTotal 0, which is the condition tested for the fallback after the
                        // try block.
                        if (FD.Data == null)
                            FD.Data = new List<FattureDb>();
                        FD.Data.Add(record);
                        FD.RecordsTotal++;
                    }
                    sqlReader.Close();
                    conn.Close();
                }
            }
            catch (RsaException Rex)
            {
                // The RsaException's own error code and stack trace, taken through GetError and
                // GetStackTrace, are passed on in the response body.
                RsaResponse Ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Rex.GetError(), Rex.Message, Rex.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }
            catch (OdbcException Oex)
            {
                // The native code comes from the first ODBC error when the driver supplied any;
                // otherwise 0 is reported.
                int nativeErr = 0;
                if (Oex.Errors.Count > 0)
                    nativeErr = Oex.Errors[0].NativeError;
                RsaResponse Ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, Oex.Message, Oex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }
            catch (HttpResponseException ex)
            {
                // This handler sits before the general Exception handler, so an
                // HttpResponseException raised inside the block keeps its own status and content.
                // The bare throw rethrows it with its original stack trace.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception E)
            {
                // Any other exception, such as a null reference, is reported as a generic
                // exception with code 0.
                RsaResponse Ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, E.Message, E.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }

            // SE NON TROVA NULLA RESTITUISCE L'ULTIMO DOCUMENTO DISPONIBILE
            if (FD.RecordsTotal == 0)
                return GetLast(anno, tipo, registro);
            // RESTITUISCO I DATI TROVATI
            return FD;
        }


        /// <summary>
        /// Last document of the year and type (inside the register's numbers when one is given),
        /// the answer of GetSucc when no later document exists; Data stays null when there is none.
        /// </summary>
        private FacileJson<FattureDb> GetLast(int anno, short tipo, string registro)
        {
            FacileJson<FattureDb> FD = new FacileJson<FattureDb>();
            using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
            {
                conn.Open();
                OdbcCommand cmd = new OdbcCommand { Connection = conn };
                // Unlike GetSucc, this query passes its values as ODBC parameters through ?
                // placeholders. ODBC binds these by position, not by the names given below, so the
                // Add calls must follow placeholder order: anno, tipo, then min and max.
                string sql = "SELECT * FROM admin.fatture2 WHERE fat_anno = ? AND fat_tipo = ?";
                if (!String.IsNullOrWhiteSpace(registro))
                    sql += " AND fat_n_doc BETWEEN ? AND ?";
                // Descending order puts the highest document number first, but all matching rows
                // are still returned, so the last document is element 0. For example, documents 3,
                // 7 and 12 come back as 12, 7, 3.
                cmd.CommandText = DbUtils.QueryAdapt(sql + " ORDER BY fat_anno DESC, fat_tipo DESC, fat_n_doc DESC", 1);
                cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
                cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tipo;
                if (!String.IsNullOrWhiteSpace(registro))
                {
                    // With a register, the range runs from GetFirstRegNumber to GetLastRegNumber,
                    // inclusive at both ends, as BETWEEN requires.
                    cmd.Parameters.Add("@min", OdbcType.Int).Value = DbUtils.GetFirstRegNumber(registro);
                    cmd.Parameters.Add("@max", OdbcType.Int).Value = DbUtils.GetLastRegNumber(registro);
                }
                OdbcDataReader sqlReader = cmd.ExecuteReader();
                while (sqlReader.Read())
                {
                    // No Initialize call comes before SqlRead here, so fields that SqlRead does
                    // not set keep the values from the constructor.
                    FattureDb record = new FattureDb();
                    DbUtils.SqlRead(ref sqlReader, ref record, FattureDb.GetJoinExcludeFields());
                    if (FD.Data == null)
                        FD.Data = new List<FattureDb>();
                    FD.Data.Add(record);
                    FD.RecordsTotal++;
                }
                sqlReader.Close();
                conn.Close();
            }
            // This method has no catch blocks, and GetSucc calls it after its own try block, so
            // exceptions raised here propagate to the client without being wrapped in an
            // RsaResponse.
            return FD;
        }
        /// <summary>
        /// Restituisce l'elenco delle fatture attive pronte per l'inzio dell'infvio verso HUB PA.
        /// </summary>
        /// <param name="anno">(opzionale) Anno documento</param>
        /// <returns>GenericJSON.Data contiene la lista degli oggetti ExpandoObject deserializzata con questi elementi:<br/>
        /// fat_anno: (int)<br/>
        /// fat_tipo: (int)<br/>
        /// fat_n_doc: (int)<br/>
        /// cli_cod_ipa: (string)<br/>
        /// cli_pec: (string)<br/>
        /// cli_cod_destinatario: (string)<br/>
        /// anad1_dest_dig: (string)<br/>
        /// anad2_dest_dig: (string)<br/>
        /// dit_naz: (string)<br/>
        /// dit_codfis: (string)<br/>
        /// dit_tel: (string)<br/>
        /// dit_email: (string)<br/>
        /// </returns>
        /// <exception cref="RsaException"></exception>
        /// <exception cref="OdbcException"></exception>
        /// <exception cref="HttpResponseException"></exception>
        [System.Web.Http.Route("api/documenti/getfordigithub")]
        [System.Web.Http.Route("api/documenti/getfordigithub/{anno}")]
        [System.Web.Http.HttpGet]
        public GenericJson GetForDigitHub(int anno = 0)
        {
            // LETTURA DATI
            GenericJson FD = new GenericJson();
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;
                    // ho già fat_inte in fatture2 perciò il join con clienti1 è ridudante.
                    // è stto mantenuto per maggiore chiarezza della query
                    string sqlCmd;
                    // An anno of 0, the route default when the year segment is omitted, selects
                    // every year. Both branches filter on fat_tipo 0, fat_status 1 or 3 and a null
                    // fat_invio_hub_pa, so only the year condition differs. The inner join drops
                    // invoices whose fat_inte has no matching cli_codice in clienti1.
                    if (anno == 0)
                    {
                        sqlCmd =  @"
						SELECT fat_anno, fat_tipo, fat_n_doc, cli_cod_ipa, cli_pec, cli_cod_destinatario
						FROM admin.fatture2 
						INNER JOIN admin.clienti1 ON fat_inte = cli_codice
						WHERE fat_tipo = 0 AND fat_status IN (1,3) AND fat_invio_hub_pa IS NULL ORDER BY fat_anno, fat_tipo, fat_n_doc
						";
                    }
                    else
                    {
                        // The query filtered by year selects the same columns as the unfiltered
                        // query, including the cli_ recipient columns.
                        sqlCmd =  String.Format(@"
						SELECT fat_anno, fat_tipo, fat_n_doc, cli_cod_ipa, cli_pec, cli_cod_destinatario
						FROM admin.fatture2 
						INNER JOIN admin.clienti1 ON fat_inte = cli_codice
						WHERE fat_anno = {0} AND fat_tipo = 0 AND fat_status IN(1, 3) AND fat_invio_hub_pa IS NULL ORDER BY fat_anno, fat_tipo, fat_n_doc
						", anno);
                    }

                    cmd.CommandText = DbUtils.QueryAdapt(sqlCmd);
                    OdbcDataReader sqlReader = cmd.ExecuteReader();
                    while (sqlReader.Read())
                    {
                        // Questo codice permette di creare un oggeto dinamicamente a partire dai valori letti
                        // Questa tecnica risulta indispensabile per poter produrre groovy-queryset non rindondante
                        IDictionary<string, object> expandoObject = new ExpandoObject();
                        // Each column becomes a key named after the reader's column name, so the
                        // JSON fields follow the SELECT list. Strings are trimmed of surrounding
                        // spaces, while numbers and DBNull values are stored exactly as read.
                        for (int i = 0; i < sqlReader.FieldCount; i++)
                        {
                            object ob = sqlReader.GetValue(i);
                            var strVal = ob as string;
                            if (strVal != null)
                                expandoObject.Add(sqlReader.GetName(i), strVal.Trim());    // BUG 3520 : "problema codifica (?) DigitHub"
                            else
                                expandoObject.Add(sqlReader.GetName(i), ob);
                        }
                        // aggiungo i dati impostati nello schede CEDENTE/PRESTATORE presi da dit0 
                        // sono gia quelli gestiti con dit_dit che dovrebbe essere il cod ditta attualmente in uso
                        // vengono tenuti "piatti" per non dover aumetnare altre strutture figlie (in "cedente/prestatore)
                        // sono le stesse informazioni gia fornite per il giro hub pa (non ripetere qui)
                        expandoObject.Add("dit_naz", DbUtils.GetImpoOptions().dit_naz);
                        // dit_codfis carries dit_piva when that value is not null or whitespace;
                        // otherwise it falls back to the dit_codfis option.
                        expandoObject.Add("dit_codfis", String.IsNullOrWhiteSpace(DbUtils.GetImpoOptions().dit_piva)? DbUtils.GetImpoOptions().dit_codfis : DbUtils.GetImpoOptions().dit_piva);
                        expandoObject.Add("dit_tel", DbUtils.GetImpoOptions().dit_tel);
                        expandoObject.Add("dit_email", DbUtils.GetImpoOptions().dit_email);

                        if (FD.Data == null)
                            FD.Data = new List<ExpandoObject>();
                        // The dictionary view is cast back to ExpandoObject to fit the list, and
                        // its keys become the serialized field names.
                        FD.Data.Add((ExpandoObject)expandoObject);
                        FD.RecordsTotal++;
                    }
                    sqlReader.Close();
                    conn.Close();
                }
            }
            catch (RsaException Rex)
            {
                RsaResponse Ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Rex.GetError(), Rex.Message, Rex.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }
            catch (OdbcException Oex)
            {
                int nativeErr = 0;
                if (Oex.Errors.Count > 0)
                    nativeErr = Oex.Errors[0].NativeError;
                RsaResponse Ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, Oex.Message, Oex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception E)
            {
                RsaResponse Ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, E.Message, E.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }
            // RESTITUISCO I DATI TROVATI
            return FD;
        }

        /// <summary>
        /// Read Single row
        /// </summary>
        /// <returns>Una lista di righe documenti database che soddisfano i parametri di ricerca</returns>
        /// <exception cref="RsaException"></exception>
        /// <exception cref="OdbcException"></exception>
        /// <exception cref="HttpResponseException"></exception>
        [System.Web.Http.Route("api/documenti/getrows/{anno}/{tipo}/{numdoc}")]
        [System.Web.Http.HttpGet]
        public FacileJson<FatRowDb> GetRows(int anno, short tipo, int numdoc)
        {
            // LETTURA DATI
            FacileJson<FatRowDb> FD = new FacileJson<FatRowDb>();
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;
                    // The table name comes from FatRowDb.GetTableName(). Since the WHERE clause
                    // fixes the key columns, the rows of the document are effectively ordered by
                    // rig_d_ins and then rig_t_ins. When nothing matches, Data stays null and
                    // RecordsTotal is 0.
                    cmd.CommandText = DbUtils.QueryAdapt(String.Format("SELECT * FROM {0} WHERE rig_anno = {1} AND rig_tipo = {2} AND rig_n_doc = {3} ORDER BY rig_anno, rig_tipo, rig_n_doc, rig_d_ins, rig_t_ins", FatRowDb.GetTableName(), anno, tipo, numdoc));
                    OdbcDataReader sqlReader = cmd.ExecuteReader();
                    while (sqlReader.Read())
                    {
                        FatRowDb record = new FatRowDb();             // creo un nuovo record vuoto
                        DbUtils.Initialize(ref record);                     // inizializzo il record con i valori di default
                        DbUtils.SqlRead(ref sqlReader, ref record, FatRowDb.GetJoinExcludeFields());
                        if (FD.Data == null)
                            FD.Data = new List<FatRowDb>();
                        FD.Data.Add(record);
                        FD.RecordsTotal++;
                    }
                    sqlReader.Close();
                    conn.Close();
                }
            }
            catch (RsaException Rex)
            {
                RsaResponse Ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Rex.GetError(), Rex.Message, Rex.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }
            catch (OdbcException Oex)
            {
                int nativeErr = 0;
                if (Oex.Errors.Count > 0)
                    nativeErr = Oex.Errors[0].NativeError;
                RsaResponse Ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, Oex.Message, Oex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception E)
            {
                RsaResponse Ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, E.Message, E.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }
            // RESTITUISCO I DATI TROVATI
            return FD;
        }

        /// <summary>
        /// Restituisce una testata documento con le righe 
        /// </summary>
        /// <param name="anno">Anno del documento</param>
        /// <param name="tipo">Tipo documento</param>
        /// <param name="numdoc">Numero documento</param>
        /// <returns>Il documento</returns>
        /// <exception cref="RsaException"></exception>
        /// <exception cref="OdbcException"></exception>
        /// <exception cref="HttpResponseException"></exception>
        [System.Web.Http.Route("api/documenti/GetDocumento/{anno}/{tipo}/{numdoc}")]
        [System.Web.Http.HttpGet]
        public FacileJson<Documenti> GetHeaderAndRows(int anno, short tipo, int numdoc)
        {
            // LETTURA DATI
            FacileJson<Documenti> FD = new FacileJson<Documenti>();
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;
                    // Every matching header row is read into the same Doc.header, so if several
                    // rows matched, the values of the last one read would remain.
                    cmd.CommandText = DbUtils.QueryAdapt(String.Format("SELECT * FROM admin.fatture2 WHERE fat_anno = {0} AND fat_tipo = {1} AND fat_n_doc = {2} ORDER BY fat_anno, fat_tipo, fat_n_doc", anno, tipo, numdoc), 1);
                    Documenti Doc = new Documenti();
                    OdbcDataReader sqlReader = cmd.ExecuteReader();
                    while (sqlReader.Read())
                    {
                        DbUtils.Initialize(ref Doc.header);                     // inizializzo il record con i valori di default
                        DbUtils.SqlRead(ref sqlReader, ref Doc.header, FattureDb.GetJoinExcludeFields());
                    }
                    // The first reader is closed here because the same command is executed again
                    // below for the rows.
                    sqlReader.Close();
                    // Only a nonzero fat_n_doc leads to the rows query and to a result entry;
                    // otherwise Data stays null and RecordsTotal is 0. A header read with
                    // fat_n_doc 0 is therefore treated as not found.
                    if (Doc.header.fat_n_doc != 0)
                    {
                        // The rows query takes its keys from the header that was read rather than
                        // from the request arguments.
                        cmd.CommandText = DbUtils.QueryAdapt(String.Format("SELECT * FROM {0} WHERE rig_anno = {1} AND  rig_tipo = {2} AND rig_n_doc = {3} ORDER BY rig_anno, rig_tipo, rig_n_doc, rig_d_ins, rig_t_ins", FatRowDb.GetTableName(), Doc.header.fat_anno, Doc.header.fat_tipo, Doc.header.fat_n_doc));
                        sqlReader = cmd.ExecuteReader();
                        while (sqlReader.Read())
                        {
                            FatRowDb record = new FatRowDb();                   // creo un nuovo record vuoto
                            DbUtils.Initialize(ref record);                     // inizializzo il record con i valori di default
                            // This call passes no field list, whereas GetRows passes
                            // FatRowDb.GetJoinExcludeFields() as the third argument.
                            DbUtils.SqlRead(ref sqlReader, ref record);
                            // Doc.rows stays null for a header with no rows, yet the document is
                            // still returned with RecordsTotal 1.
                            if (Doc.rows == null)
                                Doc.rows = new List<FatRowDb>();
                            Doc.rows.Add(record);
                        }
                        sqlReader.Close();
                        if (FD.Data == null)
                            FD.Data = new List<Documenti>();
                        FD.Data.Add(Doc);
                        FD.RecordsTotal++;
                    }
                    conn.Close();
                }
            }
            catch (RsaException Rex)
            {
                RsaResponse Ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Rex.GetError(), Rex.Message, Rex.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }
            catch (OdbcException Oex)
            {
                int nativeErr = 0;
                if (Oex.Errors.Count > 0)
                    nativeErr = Oex.Errors[0].NativeError;
                RsaResponse Ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, Oex.Message, Oex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception E)
            {
                RsaResponse Ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, E.Message, E.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }
            // RESTITUISCO I DATI TROVATI
            return FD;
        }

        /// <summary>
        /// Calcola tutti i totali
        /// </summary>
        /// <param name="value">Oggetto documento da calcolare</param>
        /// <returns>Oggetto calcolato</returns>
        /// <exception cref="RsaException"></exception>
        /// <exception cref="OdbcException"></exception>
        /// <exception cref="HttpResponseException"></exception>
        [System.Web.Http.Route("api/documenti/calcola")]
        [System.Web.Http.HttpPut]
        public FacileJson<FattureDb> Calcola([FromBody] FacileJson<FattureDb> value)
        {
            // RESTITUISCO IL VALORE
            FacileJson<FattureDb> FD = new FacileJson<FattureDb>();

            // CONTROLLO PARAMETRI DI INPUT
            if (value == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");
            // value.Data is not checked for null, so a body without Data makes the foreach throw a
            // NullReferenceException, which the general handler returns as a 500.
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;
                    // One open command is shared by all FatCalcola calls. The same instances
                    // received in the body are appended to the result, in input order, after each
                    // call, so the response carries whatever FatCalcola set on them. An empty Data
                    // list returns Data null and RecordsTotal 0.
                    foreach (FattureDb f in value.Data)
                    {
                        FattureExtensions.FatCalcola(f, cmd);
                        if (FD.Data == null)
                            FD.Data = new List<FattureDb>();
                        FD.Data.Add(f);
                        FD.RecordsTotal++;
                    }
                    conn.Close();
                }
            }
            catch (RsaException Rex)
            {
                RsaResponse Ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Rex.GetError(), Rex.Message, Rex.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }
            catch (OdbcException Oex)
            {
                int nativeErr = 0;
                if (Oex.Errors.Count > 0)
                    nativeErr = Oex.Errors[0].NativeError;
                RsaResponse Ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, Oex.Message, Oex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception E)
            {
                RsaResponse Ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, E.Message, E.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }
            return FD;
        }

        [System.Web.Http.Route("api/documenti/changepag/{anno}/{tipo}/{numdoc}/{codpag}")]
        [System.Web.Http.HttpPut]
        public FacileJson<FattureDb> ChangePag(int anno, short tipo, int numdoc, int codpag)
        {
            try
            {
                // A code of 0 is rejected before any connection is opened, with the not-found
                // RsaException. Like every RsaException in this method, it reaches the client as a
                // 500, not a 404.
                if (codpag == 0)
                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                // Here GetConnectionString receives the document year, whereas the other actions
                // call it without arguments.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(anno)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;
                    // VERIFICO CHE IL DOCUMENTO ESISTA
                    FattureDb orgRecord = new FattureDb();
                    // Both lookups must succeed before anything is written: first the document by
                    // year, type and number, then the payment code through PagamentiDb. The
                    // payment record itself is not used afterwards.
                    if (!FattureDb.Search(ref cmd, anno, tipo, numdoc, ref orgRecord, false))
                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                    PagamentiDb rec = null;
                    if (!PagamentiDb.Search(ref cmd, codpag, ref rec))
                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                    // applico la modifica
                    cmd.CommandText = DbUtils.QueryAdapt("UPDATE admin.fatture2 SET fat_pag = ?, fat_last_update = Now() " +
                                                        "WHERE fat_anno = ? AND fat_tipo = ? AND fat_n_doc = ?");
                    // Both Search calls receive this same command, so Clear removes any parameters
                    // they left on it. The four values are then bound in the order of the ?
                    // placeholders: codpag, anno, tipo, numero.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("codpag", OdbcType.Int).Value = codpag;
                    cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
                    cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = tipo;
                    cmd.Parameters.Add("numero", OdbcType.Int).Value = numdoc;
                    // esecuzione
                    cmd.ExecuteNonQuery();
                    FacileJson<FattureDb> A = new FacileJson<FattureDb>();
                    // The document is read again after the update, so the response shows the
                    // stored state, including the new fat_pag and the fat_last_update set by the
                    // database's Now().
                    if (!FattureDb.Search(ref cmd, anno, tipo, numdoc, ref orgRecord, false))
                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                    if (A.Data == null)
                        A.Data = new List<FattureDb>();
                    A.Data.Add(orgRecord);
                    A.RecordsTotal++;
                    conn.Close();
                    // Returning inside the using block still disposes the connection.
                    return A;
                }
            }
            catch (RsaException Rex)
            {
                RsaResponse Ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, Rex.GetError(), Rex.Message, Rex.GetStackTrace());
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }
            catch (OdbcException Oex)
            {
                int nativeErr = 0;
                if (Oex.Errors.Count > 0)
                    nativeErr = Oex.Errors[0].NativeError;
                RsaResponse Ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErr, Oex.Message, Oex.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception E)
            {
                RsaResponse Ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, E.Message, E.StackTrace);
                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, Ret);
            }
        }
    }
}
