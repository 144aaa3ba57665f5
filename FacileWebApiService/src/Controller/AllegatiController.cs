using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Hosting;
using System.Web.Http.Cors;
using System.Data;
using System.Data.Odbc;
using System.Diagnostics.CodeAnalysis;

using FacileWebApiService.Models;
using FacileWebApiService.Helpers;
using Serilog;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Cross-origin calls are accepted from any origin, with any header and any method.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class AllegatiController : RsaApiController
    {
        #region snippet
        // GET api/allegati/blank
        /// <summary>
        /// Restituisce una risorsa di allegato con i campi inizializzati a valori di default per facilitare la creazione di nuovi dati
        /// </summary>
        /// <returns>Restituisce dati in formato JSON</returns>
        /// <response code="200">Risorsa creata correttamente</response>
        [HttpGet]
        public FacileJson<AllegatiDb> Blank()
        {
            FacileJson<AllegatiDb> json = new FacileJson<AllegatiDb>();
            // Eccezioni gestibili: HttpResponseException, HttpRequestException, RsaException, OdbcException, Exception
            try {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();
                    // A single command object is reused for the whole request on this open
                    // connection.
                    OdbcCommand cmd = new OdbcCommand { Connection = connection };
                    if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB) {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(all_codice),0) as codice FROM admin.allegati");
                    } else {
                        cmd.CommandText =DbUtils.QueryAdapt("SELECT COALESCE(MAX(all_codice),0) AS codice FROM admin.allegati WHERE all_anno = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
                    }
                    OdbcDataReader reader = cmd.ExecuteReader();
                    // An aggregate without GROUP BY always returns exactly one row. Data therefore
                    // always holds one template record.
                    while (reader.Read())
                    {
                        AllegatiDb rec = new AllegatiDb();
                        // Each new code is the current maximum plus one. Because of COALESCE, an
                        // empty table gives 1. A maximum of 7 gives 8.
                        rec.all_codice = 1 + reader.GetInt32(reader.GetOrdinal("codice"));
                        // The year comes from the configured options, not from the query result.
                        rec.all_anno = DbUtils.GetImpoOptions().dit_anno;
                        // Data is created only when at least one row is read. An empty result
                        // returns Data null and RecordsTotal 0 rather than a 404.
                        if (json.Data == null) json.Data = new List<AllegatiDb>();
                        json.Data.Add(rec);
                        json.RecordsTotal++;
                    }
                    reader.Close();
                    connection.Close();
                }
            } catch (RsaException eEvreren) {
                // Application errors carry their own error code and stack trace into the response
                // body, with status 500.
                RsaResponse HttpResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, eEvreren.GetError(), eEvreren.Message, eEvreren.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, HttpResponse);
            } catch (OdbcException eOdbc) {
                // Database errors are wrapped with type Data and the first native error code, and
                // always reported as 500.
                int nativeError = 0;
                // Errors can be empty. In that case the native error code sent to the client stays
                // 0.
                if (eOdbc.Errors.Count > 0) {
                    nativeError = eOdbc.Errors[0].NativeError;
                }
                RsaResponse Response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, eOdbc.Message, eOdbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Response);
            } catch (HttpResponseException eRHttp) {
                // HttpResponseException already carries its intended status. It is only logged and
                // rethrown, so it is not turned into a 500 by the catch below.
                Log.Error("Generata HttpResponseException non gestita : " + eRHttp.GetType().FullName + ": " + eRHttp.Message + "\n" + eRHttp.StackTrace + "\n\n");
                throw;
            } catch (Exception e) {
                // Any other exception becomes a Generic response with code 0 and status 500. This
                // catch must stay last.
                RsaResponse Response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Response);
            }
            return json;
        }
        #endregion

        #region snippet
        // GET api/allegati/get/{tipo}/{numero}
        // GET api/allegati/get/{tipo}/{numero}/{partial}
        /// <summary>
        /// Restituisce i dati di una risorsa specificandone il tipo e il numero di riferimento
        /// </summary>
        /// <param name="tipo">Tipologia tipo da richiedere</param>
        /// <param name="numero">Numero di riferimento da richiedere</param>
        /// <param name="partial">Indicatore se ricevere dati parziali (no eventuali campi grandi)</param>
        /// <returns>Restituisce dati in formato JSON</returns>
        /// <response code="200">richiesta eseguita con successo</response>
        /// <response code="404">Risorsa non trovata</response>
        [HttpGet]
        [Route("api/allegati/get/{tipo}/{numero}")]
        [Route("api/allegati/get/{tipo}/{numero}/{partial}")]
        public FacileJson<AllegatiDb> Get(short tipo, int numero, bool partial = true)
        {
            FacileJson<AllegatiDb> json = new FacileJson<AllegatiDb>();
            // Eccezioni gestibili: HttpResponseException, HttpRequestException, RsaException, OdbcException, Exception
            try {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();
                    OdbcCommand cmd = new OdbcCommand() { Connection = connection };
                    // && binds tighter than ||, so this reads "year up to 2018, or (tipo below
                    // 10000 and not 6)". In that case the match is on tipo and numero alone across
                    // all years. Otherwise the current year is added as a third filter.
                    if (DbUtils.GetImpoOptions().dit_anno <= 2018 || tipo < 10000 && tipo != 6) { // usare il codice ptr e non usare l'anno
                        if (partial) {
                            // With no year filter, one tipo/numero pair can return rows from
                            // several years. Ordering by all_anno lists them oldest first.
                            cmd.CommandText = DbUtils.QueryAdapt("SELECT " + AllegatiDb.PartialFields + " FROM admin.allegati WHERE all_tab_tipo = ? AND all_tab_codice = ? ORDER BY all_tab_tipo, all_tab_codice, all_anno");
                        } else {
                            cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.allegati WHERE all_tab_tipo = ? AND all_tab_codice = ? ORDER BY all_tab_tipo, all_tab_codice, all_anno");
                        }
                        cmd.Parameters.Clear();
                        // ODBC binds "?" placeholders by position, not by name. The order of these
                        // Add calls must match the order of the "?" in the SQL text.
                        cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = tipo;
                        cmd.Parameters.Add("numero", OdbcType.Int).Value = numero;
                    } else {
                        if (partial) {
                            cmd.CommandText = DbUtils.QueryAdapt("SELECT " + AllegatiDb.PartialFields + " FROM admin.allegati WHERE all_tab_tipo = ? AND all_tab_codice = ? AND all_anno = ? ORDER BY all_tab_tipo, all_tab_codice, all_anno");
                        } else {
                            cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.allegati WHERE all_tab_tipo = ? AND all_tab_codice = ? AND all_anno = ? ORDER BY all_tab_tipo, all_tab_codice, all_anno");
                        }
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = tipo;
                        cmd.Parameters.Add("numero", OdbcType.Int).Value = numero;
                        // This third parameter fills the all_anno placeholder. It must stay after
                        // tipo and numero because binding is positional.
                        cmd.Parameters.Add("anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
                    }
                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read()) {
                        AllegatiDb rec = new AllegatiDb();
                        // Defaults are set before reading, so any field skipped by SqlRead keeps
                        // its initial value instead of being left unset.
                        DbUtils.Initialize(ref rec);
                        // When partial is true, the excluded fields are not read. A null exclude
                        // list reads every selected column.
                        DbUtils.SqlRead(ref reader, ref rec, partial ? AllegatiDb.GetExcludeFields() : null);
                        if (json.Data == null) json.Data = new List<AllegatiDb>();
                        json.Data.Add(rec);
                        json.RecordsTotal++;
                    }
                    reader.Close();
                    connection.Close();
                }
            } catch (RsaException eEvreren) {
                RsaResponse HttpResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, eEvreren.GetError(), eEvreren.Message, eEvreren.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, HttpResponse);
            } catch (OdbcException eOdbc) {
                int nativeError = 0;
                if (eOdbc.Errors.Count > 0) {
                    nativeError = eOdbc.Errors[0].NativeError;
                }
                RsaResponse Response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, eOdbc.Message, eOdbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Response);
            } catch (HttpResponseException eRHttp) {
                Log.Error("Generata HttpResponseException non gestita : " + eRHttp.GetType().FullName + ": " + eRHttp.Message + "\n" + eRHttp.StackTrace + "\n\n");
                throw;
            } catch (Exception e) {
                RsaResponse Response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Response);
            }
            return json;
        }
        #endregion

        #region snippet
        // GET api/allegati/getbyid/{anno}/{codice}
        // GET api/allegati/getbyid/{anno}/{codice}/{partial}
        /// <summary>
        /// Restituisce i dati di una risorsa specificandone l'anno e il numero
        /// </summary>
        /// <param name="anno">Anno della risorsa da ricercare</param>
        /// <param name="codice">Codice della risorsa da ricercare</param>
        /// <param name="partial">Indicatore se ricevere dati parziali (no eventuali campi grandi)</param>
        /// <returns>Restituisce dati in formato JSON</returns>
        /// <response code="200">richiesta eseguita con successo</response>
        /// <response code="404">Risorsa non trovata</response>
        [HttpGet]
        [Route("api/allegati/getbyid/{anno}/{codice}")]
        [Route("api/allegati/getbyid/{anno}/{codice}/{partial}")]
        public FacileJson<AllegatiDb> GetById(int anno, int codice, bool partial = true)
        {
            FacileJson<AllegatiDb> json = new FacileJson<AllegatiDb>();
            // Eccezioni gestibili: HttpResponseException, HttpRequestException, RsaException, OdbcException, Exception
            try {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();
                    OdbcCommand cmd = new OdbcCommand() { Connection = connection };
                    // partial only narrows the selected columns. The match on all_anno and
                    // all_codice is the same in both branches.
                    if (partial) {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT " + AllegatiDb.PartialFields + " FROM admin.allegati WHERE all_anno = ? AND all_codice = ?");
                    } else {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.allegati WHERE all_anno = ? AND all_codice = ?");
                    }
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
                    cmd.Parameters.Add("codice", OdbcType.Int).Value = codice;
                    OdbcDataReader reader = cmd.ExecuteReader();
                    // Any matching rows are all added. No match returns Data null and RecordsTotal
                    // 0, not a 404.
                    while (reader.Read()) {
                        AllegatiDb rec = new AllegatiDb();
                        DbUtils.Initialize(ref rec);
                        DbUtils.SqlRead(ref reader, ref rec, partial ? AllegatiDb.GetExcludeFields() : null);
                        if (json.Data == null) json.Data = new List<AllegatiDb>();
                        json.Data.Add(rec);
                        json.RecordsTotal++;
                    }
                    reader.Close();
                    connection.Close();
                }
            } catch (RsaException eEvreren) {
                RsaResponse HttpResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, eEvreren.GetError(), eEvreren.Message, eEvreren.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, HttpResponse);
            } catch (OdbcException eOdbc) {
                int nativeError = 0;
                if (eOdbc.Errors.Count > 0) {
                    nativeError = eOdbc.Errors[0].NativeError;
                }
                RsaResponse Response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, eOdbc.Message, eOdbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Response);
            } catch (HttpResponseException eRHttp) {
                Log.Error("Generata HttpResponseException non gestita : " + eRHttp.GetType().FullName + ": " + eRHttp.Message + "\n" + eRHttp.StackTrace + "\n\n");
                throw;
            } catch (Exception e) {
                RsaResponse Response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Response);
            }
            return json;
        }
        #endregion

        #region snippet
        // POST api/allegati/post/{tipo}/{num}
        /// <summary>
        /// Inserisce un nuovo record nella tabella allegati
        /// </summary>
        /// <param name="tipo">Tipo</param>
        /// <param name="num">Numero</param>
        /// <returns>Restituisce dati in formato JSON</returns>
        /// <remarks>
        /// Se si passa un campo di tipo bytea deve essere passato in Base64. Il campo passato deve iniziare e finire con le virgolette.
        /// </remarks>
        /// <response code="200">Record inserito correttamente</response>
        [HttpPost]
        [Route("api/allegati/post/{tipo}/{num}")]
        public async Task<FacileJson<AllegatiDb>> Post(short tipo, int num)
        {
            // A zero record number is rejected before the request body is read, so nothing is
            // written to disk.
            if (num == 0)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Invalid input value");
            }
            FacileJson<AllegatiDb> json = new FacileJson<AllegatiDb>();
            // Eccezioni gestibili: HttpResponseException, HttpRequestException, RsaException, OdbcException, Exception
            try {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();
                    OdbcCommand cmd = new OdbcCommand() { Connection = connection };

                    // Upload
                    string root = Assembly.GetExecutingAssembly().Location;
                    root = Path.GetDirectoryName(root);
                    // GetDirectoryName returns null when the location has no directory part. In
                    // that case the site root from the hosting environment is used instead.
                    if (root != null)  {
                        root += "/Uploads";
                    } else {
                        root = HostingEnvironment.MapPath("/") + "/Uploads";
                    }
                    // CreateDirectory does nothing if the folder already exists. Both levels are
                    // created in turn, so a missing Uploads folder is not an error.
                    Directory.CreateDirectory(root);
                    root += "/" + "Allegati";
                    Directory.CreateDirectory(root);
                    MultipartFormDataStreamProvider provider = new MultipartFormDataStreamProvider(root);
                    // The multipart body is written to temporary files under root before any
                    // record is built. Each FileData entry points to one of those files through
                    // LocalFileName.
                    await Request.Content.ReadAsMultipartAsync(provider);

                    // On FairCom the maximum is taken over the whole table. On other databases it
                    // is taken only within the current year, so codes restart for each year.
                    if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB) {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(all_codice),0) AS codice FROM admin.allegati");
                    } else {
                        // The year parameter is added only in this branch, because only this SQL
                        // text has a placeholder.
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(all_codice),0) AS codice FROM admin.allegati WHERE all_anno = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
                    }
                    // COALESCE makes the query return 0 on an empty table or year, never NULL. The
                    // first code issued is therefore 1. If the current maximum is 41, the first
                    // uploaded file gets 42.
                    long codice = Convert.ToInt64(cmd.ExecuteScalar());
                    // One record is created for each uploaded file. A request with no file parts
                    // returns Data null and RecordsTotal 0.
                    foreach (MultipartFileData file in provider.FileData)
                    {
                        string filename = file.Headers.ContentDisposition.FileName;
                        // Content-Disposition usually sends the file name in double quotes. One
                        // leading and one trailing quote are removed independently, so "\"a.pdf\""
                        // becomes a.pdf, and an unquoted name is left as is.
                        if (filename[0] == '"') {
                            filename = filename.Substring(1, filename.Length - 1);
                        }
                        if (filename[filename.Length - 1] == '"') {
                            filename = filename.Substring(0, filename.Length -1);
                        }
                        AllegatiDb rec = new AllegatiDb();
                        // codice is a long only because ExecuteScalar is converted with ToInt64.
                        // The record field is int, so the value is narrowed here.
                        rec.all_codice = (int)codice + 1;
                        rec.all_tab_tipo = tipo;
                        rec.all_tab_codice = num;
                        rec.all_desc = "";
                        rec.all_fname = filename;
                        rec.all_anno = DbUtils.GetImpoOptions().dit_anno;
                        rec.all_escludi = false;
                        rec.all_num_fat = "";
                        rec.all_data_fat = null;
                        if (file.Headers.LastModified != null)
                        {
                            // LastModified is optional in the part headers. When it is absent,
                            // all_date_time keeps the value a new AllegatiDb starts with. When it
                            // is present, it is stored as UTC.
                            rec.all_date_time = ((DateTimeOffset)file.Headers.LastModified).UtcDateTime;
                        }
                        // The file content is loaded fully into memory and stored in the record.
                        // The size is taken from the bytes actually read.
                        rec.all_data = File.ReadAllBytes(file.LocalFileName);
                        rec.all_bytes_size = rec.all_data.Length;
                        // The temporary upload file is removed as soon as its bytes are in the
                        // record. This happens before the database insert for that file.
                        File.Delete(file.LocalFileName);
                        object extra = null;
                        // The insert is made with the last flag set to true. Each file becomes its
                        // own record, linked to tipo and num.
                        DbUtils.SqlWrite<AllegatiDb, object>(AllegatiDb.Write, DbMessage.DB_INSERT, ref rec, ref extra, true);
                        // Read the code back from rec after the write so the next file in the same
                        // request gets the following number. With a maximum of 41 and three files,
                        // the codes are 42, 43 and 44.
                        codice = rec.all_codice;
                        if (json.Data == null) json.Data = new List<AllegatiDb>();
                        json.Data.Add(rec);
                        json.RecordsTotal++;
                    }
                    // The connection is closed after all files are processed.
                    connection.Close();
                }
            } catch (RsaException eEvreren) {
                RsaResponse HttpResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, eEvreren.GetError(), eEvreren.Message, eEvreren.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, HttpResponse);
            } catch (OdbcException eOdbc) {
                int nativeError = 0;
                if (eOdbc.Errors.Count > 0) {
                    nativeError = eOdbc.Errors[0].NativeError;
                }
                RsaResponse Response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, eOdbc.Message, eOdbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Response);
            } catch (HttpResponseException eRHttp) {
                Log.Error("Generata HttpResponseException non gestita : " + eRHttp.GetType().FullName + ": " + eRHttp.Message + "\n" + eRHttp.StackTrace + "\n\n");
                throw;
            } catch (Exception e) {
                RsaResponse Response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Response);
            }
            return json;
        }
        #endregion

        #region snippet
        // PUT api/allegati/put/{anno}/{codice}/{partial}
        /// <summary>
        /// Effettua una modifica completa dei campi di una risorsa
        /// </summary>
        /// <param name="anno">Anno della risorsa da ricercare da sostituire</param>
        /// <param name="codice">codice della risorsa da ricercare da sostituire</param>
        /// <remarks>
        /// Esempio per riscontri a campi fissi:
        ///
        ///     PUT /allegati/put/2020/1/true
        ///     {
        ///         "recordsTotal": 1,
        ///         "data": [
        ///             {
        ///                 "all_anno": 2020,   // siccome PK obbligatorio
        ///                 "all_codice": 1,    // siccome PK obbligatorio
        ///                 "all_desc": "test", // opzionale
        ///             }
        ///         ]
        ///     }
        /// 
        /// Esempio per riscontri a ptr:
        ///
        ///     PUT /allegati/put/2019/1/true
        ///     {
        ///         "recordsTotal": 1,
        ///         "data": [
        ///             {
        ///                 "all_anno": 2019,             // siccome PK obbligatorio
        ///                 "all_codice": 1,              // siccome PK obbligatorio
        ///                 "all_tab_tipo": 10203,        // obbligatorio
        ///                 "all_tab_codice": 12, // opzionale
        ///                 "all_desc": "test"     // opzionale
        ///             }
        ///         ]
        ///     }
        ///     {
        ///         "recordsTotal": 1,
        ///         "data": [
        ///             {
        ///                 "all_anno": 2019,   // siccome PK obbligatorio
        ///                 "all_codice": 1,    // siccome PK obbligatorio
        ///                 "all_tab_tipo": 10203,  // obbligatorio
        ///                 "all_desc": "test", // opzionale
        ///             }
        ///         ]
        ///     }
        /// 
        /// Esempio per scontrinieri a codice:
        ///
        ///     PUT /allegati/put/2020/1/true
        ///     {
        ///         "recordsTotal": 1,
        ///         "data": [
        ///             {
        ///                 "all_anno": 2020,   // siccome PK obbligatorio
        ///                 "all_codice": 1,    // siccome PK obbligatorio
        ///                 "all_tab_tipo": 10203,  // obbligatorio
        ///                 "all_tab_codice": 12, // opzionale
        ///                 "all_desc": "test", // opzionale
        ///             }
        ///         ]
        ///     }
        /// 
        /// </remarks>
        /// <param name="value">Risorsa da modificare</param>
        /// <param name="partial">Indicatore se ricevere dati parziali (no eventuali campi grandi)</param>
        /// <returns>Restituisce dati in formato JSON</returns>
        /// <response code="200">Risorsa modificata correttamente</response>
        /// <response code="400">Richiesta non valida</response>
        /// <response code="403">Risorsa non aggiornata a causa di dipendenze</response>
        [HttpPut]
        [Route("api/allegati/put/{anno}/{codice}/{partial}")]
        public FacileJson<AllegatiDb> Put(int anno, int codice, bool partial, [FromBody]FacileJson<AllegatiDb> value)
        {
            // Input checks run outside the try block. Their 400 responses reach the client
            // directly, without being logged.
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            // A missing Data list is rejected before its count is compared with RecordsTotal.
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            else if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            // Only one record per call is accepted. RecordsTotal must also equal the actual count,
            // so a body with two records is rejected twice over.
            if (value.Data.Count != 1) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }
            FacileJson<AllegatiDb> json = new FacileJson<AllegatiDb>();
            // Eccezioni gestibili: HttpResponseException, HttpRequestException, RsaException, OdbcException, Exception
            try {
                // The body record itself is written and returned. Fields the client leaves out
                // keep the defaults of a freshly deserialized AllegatiDb.
                AllegatiDb rec = value.Data[0]; // mette il risultato nel campo dati di risposta
                // This check runs inside the try block. The HttpResponseException it raises is
                // caught below, logged as an error and rethrown, so the client still receives 400.
                if (rec.all_anno != anno) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Anno risorsa non corrisponde all'anno dei dati");
                if (rec.all_codice != codice) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice risorsa non corrisponde al codice dei dati");
                object extra = null;
                // The partial flag from the route is passed straight to the write.
                DbUtils.SqlWrite<AllegatiDb, object>(AllegatiDb.Write, DbMessage.DB_UPDATE, ref rec, ref extra, partial);
                if (json.Data == null) json.Data = new List<AllegatiDb>();
                json.Data.Add(rec);
                json.RecordsTotal++;
            } catch (RsaException eEvreren) {
                RsaResponse HttpResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, eEvreren.GetError(), eEvreren.Message, eEvreren.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, HttpResponse);
            } catch (OdbcException eOdbc) {
                int nativeError = 0;
                if (eOdbc.Errors.Count > 0) {
                    nativeError = eOdbc.Errors[0].NativeError;
                }
                RsaResponse Response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, eOdbc.Message, eOdbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Response);
            } catch (HttpResponseException eRHttp) {
                Log.Error("Generata HttpResponseException non gestita : " + eRHttp.GetType().FullName + ": " + eRHttp.Message + "\n" + eRHttp.StackTrace + "\n\n");
                throw;
            } catch (Exception e) {
                RsaResponse Response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Response);
            }
            return json;
        }
        #endregion

        #region snippet
        // PATCH api/allegati/patch/{anno}/{codice}/{partial}
        /// <summary>
        /// Effettua una modifica parziale di campi di una risorsa
        /// </summary>
        /// <param name="anno">Anno della risorsa da ricercare da sostituire</param>
        /// <param name="codice">codice della risorsa da ricercare da sostituire</param>
        /// <param name="partial">Indicatore se ricevere dati parziali (no eventuali campi grandi)</param>
        /// <param name="value">Risorsa da modificare</param>
        /// <returns>Restituisce dati in formato JSON</returns>
        /// <remarks>
        /// Al ritorno per ogni record arrivato i campi modificati conterranno il vecchio o nuovo valore a seconda se erano elencati o meno nei parametri passati.
        /// I campi non specificati rimangono invariati a differenza di put in cui i campi non specificati vengono messi a valori di default.
        ///
        /// 
        /// Esempio per riscontri a campi fissi:
        ///
        ///     PATCH /allegati/patch/2020/1/true
        ///     {
        ///         "recordsTotal": 1,
        ///         "data": [
        ///             {
        ///                 "all_anno": 2020,   // obbligatorio in quanto chiavi primarie
        ///                 "all_codice": 1,    // obbligatorio in quanto chiavi primarie
        ///                 "all_desc": "test", // opzionale
        ///             }
        ///         ]
        ///     }
        /// 
        /// Esempio per riscontri a ptr:
        ///
        ///     PATCH /allegati/patch/2019/1/true
        ///     {
        ///         "recordsTotal": 1,
        ///         "data": [
        ///             {
        ///                 "all_anno": 2019,    // obbligatorio in quanto chiavi primarie
        ///                 "all_codice": 1,     // obbligatorio in quanto chiavi primarie
        ///                 "all_tab_tipo": 10203,   // obbligatorio
        ///                 "all_tab_codice": 12, // opzionale
        ///                 "all_desc": "test",  // opzionale
        ///             }
        ///         ]
        ///     }
        ///
        /// Esempio per scontrini a codice:
        ///
        ///     PATCH /allegati/patch/2020/1/true
        ///     {
        ///         "recordsTotal": 1,
        ///         "data": [
        ///             {
        ///                 "all_anno": 2020,   // obbligatorio in quanto chiavi primarie
        ///                 "all_codice": 1,    // obbligatorio in quanto chiavi primarie
        ///                 "all_tab_tipo": 10203,  // obbligatorio
        ///                 "all_tab_codice": 12, // opzionale
        ///                 "all_desc": "test", // opzionale
        ///             }
        ///         ]
        ///     }
        /// 
        /// </remarks>
        /// <response code="200">Risorsa modificata correttamente</response>
        /// <response code="400">Richiesta non valida</response>
        /// <response code="403">Risorsa non aggiornata a causa di dipendenze</response>
        /// <response code="404">Risorsa non trovata</response>
        [Route("api/allegati/patch/{anno}/{codice}/{partial}")]
        public FacileJson<AllegatiDb> Patch(int anno, int codice, bool partial, [FromBody]GenericJson value)
        {
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            else if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            else if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            // Exactly one record is accepted, as in Put.
            if (value.Data.Count != 1) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }
            FacileJson<AllegatiDb> json = new FacileJson<AllegatiDb>();
            // Eccezioni gestibili: HttpResponseException, HttpRequestException, RsaException, OdbcException, Exception
            try {
                // rec starts empty and is filled by Search. Its values are what the patch is
                // merged into.
                AllegatiDb rec = new AllegatiDb(); // mette il risultato nel campo dati di risposta
                OdbcCommand cmd = null;
                // The stored record is loaded first. Fields not listed in the patch then keep
                // their current values, unlike Put. A missing record gives 404, and it is rethrown
                // unchanged by the HttpResponseException catch.
                if (!AllegatiDb.Search(ref cmd, anno,codice, ref rec, true, false)) {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                // The patch fields are laid over the loaded record.
                DbUtils.MapField(ref rec, value.Data[0]);
                // This check runs after mapping, so it catches a body that tries to change
                // all_anno or all_codice away from the route values.
                if (rec.all_anno != anno) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Anno risorsa non corrisponde all'anno dei dati");
                if (rec.all_codice != codice) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice risorsa non corrisponde al codice dei dati");
                object extra = null;
                // The merged record is written back as an update. The returned record shows the
                // stored values combined with the patched ones.
                DbUtils.SqlWrite<AllegatiDb, object>(AllegatiDb.Write, DbMessage.DB_UPDATE, ref rec, ref extra, partial);
                if (json.Data == null) json.Data = new List<AllegatiDb>();
                json.Data.Add(rec);
                json.RecordsTotal++;
            } catch (RsaException eEvreren) {
                RsaResponse HttpResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, eEvreren.GetError(), eEvreren.Message, eEvreren.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, HttpResponse);
            } catch (OdbcException eOdbc) {
                int nativeError = 0;
                if (eOdbc.Errors.Count > 0) {
                    nativeError = eOdbc.Errors[0].NativeError;
                }
                RsaResponse Response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, eOdbc.Message, eOdbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Response);
            } catch (HttpResponseException eRHttp) {
                Log.Error("Generata HttpResponseException non gestita : " + eRHttp.GetType().FullName + ": " + eRHttp.Message + "\n" + eRHttp.StackTrace + "\n\n");
                throw;
            } catch (Exception e) {
                RsaResponse Response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Response);
            }
            return json;
        }
        #endregion

        #region snippet
        // DELETE api/allegati/delete/{anno}/{codice}
        /// <summary>
        /// Cancella una risorsa
        /// </summary>
        /// <param name="anno">Anno della risorsa da cancellare</param>
        /// <param name="codice">Codice della risorsa da cancellare</param>
        /// <returns>Nulla</returns>
        /// <response code="200">Risorsa cancellata correttamente</response>
        /// <response code="403">Risorsa non cancellata a causa di dipendenze</response>
        /// <response code="404">Risorsa non trovata</response>
        [Route("api/allegati/delete/{anno}/{codice}")]
        public void Delete(int anno, int codice)
        {
            // Eccezioni gestibili: HttpResponseException, HttpRequestException, RsaException, OdbcException, Exception
            try  {
                AllegatiDb rec = new AllegatiDb();
                OdbcCommand cmd = null;
                // Deletion is preceded by a search so that a missing record gives 404 rather than
                // a silent no-op.
                if (!AllegatiDb.Search(ref cmd, anno, codice, ref rec, true, false)) {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                object extra = null;
                // The delete is issued with the record found by Search and the last flag false.
                DbUtils.SqlWrite<AllegatiDb, object>(AllegatiDb.Write, DbMessage.DB_DELETE, ref rec, ref extra, false);
            } catch (RsaException eEvreren) {
                // CancelErr means the record cannot be removed. It is reported as 403, matching
                // "non cancellata a causa di dipendenze". Every other RsaException becomes
                // 500.
                if (eEvreren.ErrorCode == RsaException.CancelErr) {
                    RsaResponse HttpResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, eEvreren.GetError(), eEvreren.Message, eEvreren.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, HttpResponse);
                } else {
                    // Only CancelErr is treated as a dependency refusal. Other application errors
                    // keep status 500.
                    RsaResponse HttpResponse = new RsaResponse(ExceptionsType.RSA_EXCEPTION, eEvreren.GetError(), eEvreren.Message, eEvreren.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, HttpResponse);
                }
            } catch (OdbcException eOdbc) {
                int nativeError = 0;
                if (eOdbc.Errors.Count > 0) {
                    nativeError = eOdbc.Errors[0].NativeError;
                }
                RsaResponse Response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, eOdbc.Message, eOdbc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Response);
            } catch (HttpResponseException eRHttp) {
                Log.Error("Generata HttpResponseException non gestita : " + eRHttp.GetType().FullName + ": " + eRHttp.Message + "\n" + eRHttp.StackTrace + "\n\n");
                throw;
            } catch (Exception e) {
                RsaResponse Response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, Response);
            }
        }
        #endregion
    }
}
