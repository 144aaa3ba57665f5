using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Data;
using System.Data.Odbc;
using Serilog;

using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Extensions;

namespace FacileWebApiService.Controller
{
    /// <summary>Classe di controllo Api ImballiController</summary>
    [EnableCors("*", "*", "*")]
    public class ImballiController : RsaApiController
    {
        // Formato ammesso per l'ordinamento ("campo1 ASC, campo2 DESC, ...")
        private const string OrderByPattern = @"^\s*[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)*(\s+(ASC|DESC))?(\s*,\s*[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)*(\s+(ASC|DESC))?)*\s*$";

        /// <summary>Dati per nuovo elemento</summary>
        /// <returns>Json di risposta</returns>
        [HttpGet]
        public FacileJson<ImballiDb> Blank()
        {
            // Inizio gestione errori
            try
            {
                using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    // Json di ritorno
                    FacileJson<ImballiDb> Json = new FacileJson<ImballiDb>();

                    //===================
                    //Fase di connessione
                    //===================

                    Conn.Open();
                    OdbcCommand Cmd = new OdbcCommand();
                    Cmd.Connection = Conn;

                    Cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(imb_codice),0) as codice FROM admin.imballi");

                    //==================
                    //Fase di ricerca
                    //==================

                    // Preparo il datareader
                    OdbcDataReader odbcReader = Cmd.ExecuteReader();

                    // Scorro tutti le righe
                    while (odbcReader.Read())
                    {
                        ImballiDb DbItem = new ImballiDb();
                        DbItem.imb_codice = 1 + odbcReader.GetInt32(odbcReader.GetOrdinal("codice"));

                        // Aggiungo l'elemento a quelli ritornati
                        if (Json.Data == null)
                        {
                            Json.Data = new List<ImballiDb>();
                        }
                        Json.Data.Add(DbItem);
                        Json.RecordsTotal++;
                    }
                    odbcReader.Close();
                    Conn.Close();

                    // Ritorno il json
                    return Json;
                }
            }
            // Catch degli errori
            catch (RsaException RsaEx)
            {
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaEx.GetError(),
                    RsaEx.Message, RsaEx.GetStackTrace());
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (OdbcException OdbcEx)
            {
                int Codice = 0;
                if (OdbcEx.Errors.Count > 0) Codice = OdbcEx.Errors[0].NativeError;
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Codice,
                    OdbcEx.Message, OdbcEx.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                // Rilancio la HttpResponseException avuta dal codice e lasciamo gestire a Microsoft
                throw;
            }
            catch (Exception Ex)
            {
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, Ex.Message,
                    Ex.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
        }

        /// <summary>Lettura di una lista di elementi</summary>
        /// <param name="top">Numero massimo di dati da reinviare</param>
        /// <param name="skip">Numero di elementi di cui fare skip</param>
        /// <param name="orderby">Campi su cui fare l'ordinamento ("campo1 ASC, campo2 DESC, ...")</param>
        /// <param name="search">Stringa di ricerca full-text</param>
        /// <param name="filter">Stringa sql per la ricerca avanzata</param>
        /// <param name="inlinecount">Numero totale di elementi da rinviare, non considerato 'top' e 'skip'</param>
        /// <returns>Json di risposta</returns>
        [Route("api/imballi/get")]
        public FacileJson<ImballiDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            // Inizio gestione errori
            try
            {
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    // Json di ritorno
                    FacileJson<ImballiDb> Json = new FacileJson<ImballiDb>();

                    //===================
                    //Fase di connessione
                    //===================

                    Conn.Open();
                    OdbcCommand Cmd = new OdbcCommand();
                    Cmd.Connection = Conn;

                    // Quote sulla stringa di ricerca
                    string SafeSearch = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true, true);
                    string SqlCommand;

                    // Conteggio
                    long Count = 0;
                    if (inlinecount)
                    {
                        SqlCommand = "SELECT COUNT(*) FROM admin.imballi";
                        if (string.IsNullOrWhiteSpace(filter))
                            SqlCommand += " WHERE imb_codice > 0";
                        else
                            SqlCommand += " WHERE imb_codice > 0 AND (" + filter + ")";
                        if (!string.IsNullOrWhiteSpace(SafeSearch))
                            SqlCommand += " AND (imb_desc LIKE " + SafeSearch + " OR TRIM(CAST(imb_codice AS VARCHAR(15))) LIKE " + SafeSearch + ")";
                        Cmd.CommandText = DbUtils.QueryAdapt(SqlCommand);
                        Count = Convert.ToInt64(Cmd.ExecuteScalar());
                    }

                    // Ricerca
                    SqlCommand = "SELECT * FROM admin.imballi";
                    if (string.IsNullOrWhiteSpace(filter))
                        SqlCommand += " WHERE imb_codice > 0";
                    else
                        SqlCommand += " WHERE imb_codice > 0 AND (" + filter + ")";
                    if (!string.IsNullOrWhiteSpace(SafeSearch))
                        SqlCommand += " AND (imb_desc LIKE " + SafeSearch + " OR TRIM(CAST(imb_codice AS VARCHAR(15))) LIKE " + SafeSearch + ")";
                    if (string.IsNullOrWhiteSpace(orderby))
                        SqlCommand += " ORDER BY imb_codice";
                    else
                    {
                        // Validazione dell'ordinamento
                        if (!Regex.IsMatch(orderby, OrderByPattern, RegexOptions.IgnoreCase))
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                        SqlCommand += " ORDER BY " + orderby;
                    }
                    Cmd.CommandText = DbUtils.QueryAdapt(SqlCommand, top, skip);

                    //==================
                    //Fase di ricerca
                    //==================

                    // Preparo il datareader
                    OdbcDataReader odbcReader = Cmd.ExecuteReader();

                    // Scorro tutti le righe
                    while (odbcReader.Read())
                    {
                        ImballiDb Item = new ImballiDb();

                        // Leggo tutti i campi del db dentro l'oggetto
                        DbUtils.SqlRead(ref odbcReader, ref Item);

                        // Aggiungo l'elemento a quelli ritornati
                        if (Json.Data == null)
                        {
                            Json.Data = new List<ImballiDb>();
                        }
                        Json.Data.Add(Item);
                        Json.RecordsTotal++;
                    }
                    odbcReader.Close();
                    Conn.Close();

                    // Se conteggio aggiorno il RecordsTotal
                    if (inlinecount) Json.RecordsTotal = Count;

                    // Ritorno il json
                    return Json;
                }
            }
            // Catch degli errori
            catch (RsaException RsaEx)
            {
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaEx.GetError(),
                    RsaEx.Message, RsaEx.GetStackTrace());
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (OdbcException OdbcEx)
            {
                int Codice = 0;
                if (OdbcEx.Errors.Count > 0) Codice = OdbcEx.Errors[0].NativeError;
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Codice,
                    OdbcEx.Message, OdbcEx.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                // Rilancio la HttpResponseException avuta dal codice e lasciamo gestire a Microsoft
                throw;
            }
            catch (Exception Ex)
            {
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, Ex.Message,
                    Ex.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
        }

        /// <summary>Restituisce i dati completi di un singolo elemento</summary>
        /// <param name="codice">Codice dell'elemento da cercare</param>
        /// <returns>Json di risposta</returns>
        [HttpGet]
        [Route("api/imballi/get/{codice}")]
        public FacileJson<ImballiDb> Get(int codice)
        {
            // Inizio gestione errori
            try
            {
                // Risposta json
                FacileJson<ImballiDb> Json = new FacileJson<ImballiDb>();

                // Cerco l'elemento
                ImballiDb Item = new ImballiDb();
                OdbcCommand OdbcCmd = null;
                if (ImballiDb.Search(ref OdbcCmd, codice, ref Item, false))
                {
                    // Aggiungo l'elemento a quelli ritornati
                    if (Json.Data == null)
                    {
                        Json.Data = new List<ImballiDb>();
                    }
                    Json.Data.Add(Item);
                    Json.RecordsTotal++;
                }

                // Ritorno il json
                return Json;
            }
            // Catch degli errori
            catch (RsaException RsaEx)
            {
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaEx.GetError(),
                    RsaEx.Message, RsaEx.GetStackTrace());
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (OdbcException OdbcEx)
            {
                int Codice = 0;
                if (OdbcEx.Errors.Count > 0) Codice = OdbcEx.Errors[0].NativeError;
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Codice,
                    OdbcEx.Message, OdbcEx.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                // Rilancio la HttpResponseException avuta dal codice e lasciamo gestire a Microsoft
                throw;
            }
            catch (Exception Ex)
            {
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, Ex.Message,
                    Ex.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
        }

        /// <summary>Lettura di una lista di elementi per sincronizzazione</summary>
        /// <param name="limit">Numero massimo di dati da reinviare</param>
        /// <param name="offset">Numero di elementi di cui fare skip</param>
        /// <param name="data">Data da cui leggere</param>
        /// <returns>Json di risposta</returns>
        [HttpGet]
        [Route("api/imballi/getforsync")]
        [Route("api/imballi/getforsync/{limit}")]
        [Route("api/imballi/getforsync/{limit}/{offset}")]
        [Route("api/imballi/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<ImballiDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            // Inizio gestione errori
            try
            {
                using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    // Json di ritorno
                    FacileJson<ImballiDb> Json = new FacileJson<ImballiDb>();

                    //===================
                    //Fase di connessione
                    //===================

                    Conn.Open();
                    OdbcCommand Cmd = new OdbcCommand();
                    Cmd.Connection = Conn;

                    if (data.HasValue)
                    {
                        Cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.imballi" +
                            " WHERE imb_last_update >= ? ORDER BY imb_last_update", limit, offset);
                        Cmd.Parameters.Clear();
                        Cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        Cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.imballi" +
                            " ORDER BY imb_codice", limit, offset);
                        Cmd.Parameters.Clear();
                    }

                    //==================
                    //Fase di ricerca
                    //==================

                    // Preparo il datareader
                    OdbcDataReader odbcReader = Cmd.ExecuteReader();

                    // Scorro tutti le righe
                    while (odbcReader.Read())
                    {
                        ImballiDb DbItem = new ImballiDb();
                        DbUtils.SqlRead(ref odbcReader, ref DbItem);
                        // Aggiungo l'elemento a quelli ritornati
                        if (Json.Data == null)
                        {
                            Json.Data = new List<ImballiDb>();
                        }
                        Json.Data.Add(DbItem);
                        Json.RecordsTotal++;
                    }
                    odbcReader.Close();
                    Conn.Close();

                    // Ritorno il json
                    return Json;
                }
            }
            // Catch degli errori
            catch (RsaException RsaEx)
            {
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaEx.GetError(),
                    RsaEx.Message, RsaEx.GetStackTrace());
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (OdbcException OdbcEx)
            {
                int Codice = 0;
                if (OdbcEx.Errors.Count > 0) Codice = OdbcEx.Errors[0].NativeError;
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Codice,
                    OdbcEx.Message, OdbcEx.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                // Rilancio la HttpResponseException avuta dal codice e lasciamo gestire a Microsoft
                throw;
            }
            catch (Exception Ex)
            {
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, Ex.Message,
                    Ex.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
        }

        /// <summary>Creazione dati da sincronizzazione</summary>
        /// <param name="value">Json di dati da inserire</param>
        /// <returns>Json di risposta</returns>
        [HttpPost]
        [Route("api/imballi/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody]FacileJson<ImballiDb> value)
        {
            // Validazione
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            // Gestione errori
            try
            {
                using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    //===================
                    //Fase di connessione
                    //===================
                    Conn.Open();
                    OdbcCommand Cmd = new OdbcCommand();
                    Cmd.Connection = Conn;

                    // Json di ritorno
                    FacileJson<TableSync> Json = new FacileJson<TableSync>();

                    // Ciclo su tutti gli imballi
                    foreach (ImballiDb OriginalItem in value.Data)
                    {
                        ImballiDb Item = OriginalItem;
                        TableSync Ts = new TableSync();

                        Ts.codice = Item.imb_codice;
                        try
                        {
                            // Scrittura del record su DB
                            object dummyWriteRes = null;
                            DbUtils.SqlWrite(ref Cmd, ImballiDb.Write, DbMessage.DB_BULK_INS, ref Item, ref dummyWriteRes);
                        }
                        catch (RsaException RsaEx)
                        {
                            // Inserisco i dati dell'eccezione nella response
                            Ts.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaEx.GetError(),
                                RsaEx.Message, RsaEx.GetStackTrace());
                        }
                        catch (OdbcException OdbcEx)
                        {
                            int Codice = 0;
                            if (OdbcEx.Errors.Count > 0) Codice = OdbcEx.Errors[0].NativeError;
                            // Inserisco i dati dell'eccezione nella response
                            Ts.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Codice,
                                OdbcEx.Message, OdbcEx.StackTrace);
                        }
                        catch (Exception Ex)
                        {
                            // Inserisco i dati dell'eccezione nella response
                            Ts.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, Ex.Message,
                                Ex.StackTrace);
                        }
                        finally
                        {
                            // Aggiungo l'elemento a quelli ritornati
                            if (Json.Data == null)
                            {
                                Json.Data = new List<TableSync>();
                            }
                            Json.Data.Add(Ts);
                            Json.RecordsTotal++;
                        }
                    }
                    Conn.Close();
                    return Json;
                }
            }
            // Catch degli errori
            catch (RsaException RsaEx)
            {
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaEx.GetError(),
                    RsaEx.Message, RsaEx.GetStackTrace());
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (OdbcException OdbcEx)
            {
                int Codice = 0;
                if (OdbcEx.Errors.Count > 0) Codice = OdbcEx.Errors[0].NativeError;
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Codice,
                    OdbcEx.Message, OdbcEx.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                // Rilancio la HttpResponseException avuta dal codice e lasciamo gestire a Microsoft
                throw;
            }
            catch (Exception Ex)
            {
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, Ex.Message,
                    Ex.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
        }

        /// <summary>Creazione normale</summary>
        /// <param name="value">Json di dati da inserire</param>
        /// <returns>Json di risposta</returns>
        public FacileJson<ImballiDb> Post([FromBody]FacileJson<ImballiDb> value)
        {
            // Validazione
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");


            // Gestione errori
            try
            {
                using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    //===================
                    //Fase di connessione
                    //===================
                    Conn.Open();
                    OdbcCommand Cmd = new OdbcCommand();
                    Cmd.Connection = Conn;

                    // Json di ritorno
                    FacileJson<ImballiDb> Json = new FacileJson<ImballiDb>();

                    // Leggo ultimo codice
                    Cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(imb_codice),0) FROM admin.imballi");
                    long Codice = Convert.ToInt64(Cmd.ExecuteScalar());

                    // Ciclo su tutti gli imballi
                    foreach (ImballiDb OriginalItem in value.Data)
                    {
                        // Dummy var
                        object rowRef = null;

                        // Preparo l'item da scrivere
                        ImballiDb Item = OriginalItem;
                        Item.imb_codice = 1 + (int)Codice;
                        Item.imb_desc = (Item.imb_desc ?? "").ToUpper().Trim();

                        // Se la descrizione è vuota salto l'imballo
                        if (string.IsNullOrWhiteSpace(Item.imb_desc))
                        {
                            if (value.Data.Count == 1)
                            {
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            }
                            else continue;
                        }
                        // Scrittura del record su DB
                        DbUtils.SqlWrite(ImballiDb.Write, DbMessage.DB_INSERT, ref Item, ref rowRef);

                        // Incremento il codice utilizzato
                        Codice = Item.imb_codice;

                        // Aggiungo l'elemento a quelli ritornati
                        if (Json.Data == null)
                        {
                            Json.Data = new List<ImballiDb>();
                        }
                        Json.Data.Add(Item);
                        Json.RecordsTotal++;
                    }
                    Conn.Close();
                    return Json;
                }
            }
            // Catch degli errori
            catch (RsaException RsaEx)
            {
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaEx.GetError(),
                    RsaEx.Message, RsaEx.GetStackTrace());
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (OdbcException OdbcEx)
            {
                int Codice = 0;
                if (OdbcEx.Errors.Count > 0) Codice = OdbcEx.Errors[0].NativeError;
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Codice,
                    OdbcEx.Message, OdbcEx.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                // Rilancio la HttpResponseException avuta dal codice e lasciamo gestire a Microsoft
                throw;
            }
            catch (Exception Ex)
            {
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, Ex.Message,
                    Ex.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
        }

        /// <summary>Modifica dati complessiva</summary>
        /// <param name="id">Id del dato da modificare</param>
        /// <param name="value">Json di dati da modificare</param>
        /// <returns>Json di risposta</returns>
        public FacileJson<ImballiDb> Put(int id, [FromBody]FacileJson<ImballiDb> value)
        {
            // Validazione
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            // Inizio gestione errori
            try
            {
                // Risposta json
                FacileJson<ImballiDb> Json = new FacileJson<ImballiDb>();

                // Preparo l'oggetto da scrivere
                ImballiDb Item = value.Data[0];
                if (Item.imb_codice != id)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                Item.imb_desc = (Item.imb_desc ?? "").ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(Item.imb_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }

                // Scrittura del record su DB
                object rowRef = null;
                DbUtils.SqlWrite(ImballiDb.Write, DbMessage.DB_UPDATE, ref Item, ref rowRef);

                // Aggiungo l'elemento a quelli ritornati
                if (Json.Data == null)
                {
                    Json.Data = new List<ImballiDb>();
                }
                Json.Data.Add(Item);
                Json.RecordsTotal++;

                // Ritorno il json
                return Json;
            }
            // Catch degli errori
            catch (RsaException RsaEx)
            {
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaEx.GetError(),
                    RsaEx.Message, RsaEx.GetStackTrace());
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (OdbcException OdbcEx)
            {
                int Codice = 0;
                if (OdbcEx.Errors.Count > 0) Codice = OdbcEx.Errors[0].NativeError;
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Codice,
                    OdbcEx.Message, OdbcEx.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                // Rilancio la HttpResponseException avuta dal codice e lasciamo gestire a Microsoft
                throw;
            }
            catch (Exception Ex)
            {
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, Ex.Message,
                    Ex.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
        }

        /// <summary>Patch ImballiController</summary>
        /// <param name="id">Id elemento</param>
        /// <param name="value">Json di dati da modificare</param>
        /// <returns>Json di risposta</returns>
        public FacileJson<ImballiDb> Patch(int id, [FromBody]GenericJson value)
        {
            // Validazione
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            // Inizio gestione errori
            try
            {
                using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    //===================
                    //Fase di connessione
                    //===================

                    Conn.Open();
                    OdbcCommand Cmd = new OdbcCommand();
                    Cmd.Connection = Conn;

                    // Risposta json
                    FacileJson<ImballiDb> Json = new FacileJson<ImballiDb>();

                    // Cerco l'elemento partendo da id
                    ImballiDb DbItem = new ImballiDb();
                    if (!ImballiDb.Search(ref Cmd, id, ref DbItem, false))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    }

                    // Mappo sopra DbItem le variazioni
                    DbUtils.MapField(ref DbItem, value.Data[0]);
                    // Verifico che l'id di DbItem corrisponda alla risorsa
                    if (DbItem.imb_codice != id)
                    {
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                    }
                    DbItem.imb_desc = (DbItem.imb_desc ?? "").ToUpper().Trim();
                    if (string.IsNullOrWhiteSpace(DbItem.imb_desc))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                    }

                    object dummy = null;
                    DbUtils.SqlWrite(ref Cmd, ImballiDb.Write, DbMessage.DB_UPDATE, ref DbItem, ref dummy);

                    // Aggiungo l'elemento a quelli ritornati
                    if (Json.Data == null)
                    {
                        Json.Data = new List<ImballiDb>();
                    }
                    Json.Data.Add(DbItem);
                    Json.RecordsTotal++;


                    Conn.Close();
                    // Ritorno il json
                    return Json;
                }
            }
            // Catch degli errori
            catch (RsaException RsaEx)
            {
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaEx.GetError(),
                    RsaEx.Message, RsaEx.GetStackTrace());
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (OdbcException OdbcEx)
            {
                int Codice = 0;
                if (OdbcEx.Errors.Count > 0) Codice = OdbcEx.Errors[0].NativeError;
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Codice,
                    OdbcEx.Message, OdbcEx.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                // Rilancio la HttpResponseException avuta dal codice e lasciamo gestire a Microsoft
                throw;
            }
            catch (Exception Ex)
            {
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, Ex.Message,
                    Ex.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
        }

        /// <summary>Cancella elemento</summary>
        /// <param name="id">Id elemento da eliminare</param>
        public void Delete(int id)
        {
            // Inizio gestione errori
            try
            {
                using (OdbcConnection Conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    //===================
                    //Fase di connessione
                    //===================

                    Conn.Open();
                    OdbcCommand Cmd = new OdbcCommand();
                    Cmd.Connection = Conn;

                    // Cerco l'elemento partendo da id
                    ImballiDb Item = new ImballiDb();
                    if (!ImballiDb.Search(ref Cmd, id, ref Item, false))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    }

                    // Scrittura del record su DB
                    object WriteRes = null;
                    DbUtils.SqlWrite(ref Cmd, ImballiDb.Write, DbMessage.DB_DELETE, ref Item, ref WriteRes);
                }
            }
            // Catch degli errori
            catch (RsaException RsaEx)
            {
                // Inserisco i dati dell'eccezione nella response
                if (RsaEx.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse ExceptionCanc = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaEx.GetError(),
                    RsaEx.Message, RsaEx.GetStackTrace());
                    // Ritorno il json con i dati dell'errore al client
                    throw (CreateHttpResponseException(HttpStatusCode.Forbidden, ExceptionCanc));

                }
                RsaResponse Exception = new RsaResponse(ExceptionsType.RSA_EXCEPTION, RsaEx.GetError(),
                    RsaEx.Message, RsaEx.GetStackTrace());
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (OdbcException OdbcEx)
            {
                int Codice = 0;
                if (OdbcEx.Errors.Count > 0) Codice = OdbcEx.Errors[0].NativeError;
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, Codice,
                    OdbcEx.Message, OdbcEx.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
            catch (HttpResponseException e)
            {
                Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                // Rilancio la HttpResponseException avuta dal codice e lasciamo gestire a Microsoft
                throw;
            }
            catch (Exception Ex)
            {
                // Inserisco i dati dell'eccezione nella response
                RsaResponse Exception = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, Ex.Message,
                    Ex.StackTrace);
                // Ritorno il json con i dati dell'errore al client
                throw (CreateHttpResponseException(HttpStatusCode.InternalServerError, Exception));
            }
        }
    }
}
