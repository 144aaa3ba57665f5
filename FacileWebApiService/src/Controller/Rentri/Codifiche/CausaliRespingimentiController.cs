using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Web.Http;
using FacileWebApiService.Models.Rentri;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Extensions;
using System.Net;
using System.Web.Http.Cors;
using Serilog;

namespace FacileWebApiService.Controller.Rentri.Codifiche
{
    [EnableCors("*", "*", "*")]
    public class CausaliRespingimentiController : RsaApiController
    {
        /// <summary>
        /// Struttura dati vuota di tipo: <seealso cref="CausaliRespingimentiDb"/>.
        /// </summary>
        /// <response code="200">Ok. Restituisce un <seealso cref="FacileJson{CausaliRespingimentiDb}"/><br/>
        /// con la risposta della richiesta.
        /// </response>
        /// <response code="403">Forbidden. Viene restituito un <seealso cref="RsaResponse"/> con informazioni<br/>
        /// riguardanti l'errore.
        /// </response>
        /// <response code="401">Unauthorized. Viene restituito in caso di fallimento durante l'autenticazione<br/>
        /// da parte del server: utente non autorizzato, errore durante la verifica del<br/>
        /// token JWT, rsa_utente disabilitato o non abilitato.
        /// </response>
        /// <response code="500">InternalServerException. Viene restituito un oggetto di tipo <seealso cref="RsaResponse"/><br/>
        /// con informazioni dell'errore. È possibile che sia stata generata una<br/>
        /// eccezione sul server. Per maggiori informazioni fare riferimento<br/>
        /// alla documentazione di RSA Webservice in <seealso cref="RsaResponse"/>.
        /// </response>        
        [HttpGet]
        [Route("api/rentri/causali-respingimenti/blank")]
        public FacileJson<CausaliRespingimentiDb> Blank()
        {
            try
            {
                FacileJson<CausaliRespingimentiDb> output = new FacileJson<CausaliRespingimentiDb>();
                CausaliRespingimentiDb codice = new CausaliRespingimentiDb();
                
                if (output.Data == null) output.Data = new List<CausaliRespingimentiDb>();
                output.Data.Add(codice);
                output.RecordsTotal++;

                return output;
            }
            catch (RsaException exr)
            {
                RsaResponse errok = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
            catch (OdbcException exo)
            {
                int error_num = 0;
                if (exo.Errors.Count > 0) error_num = exo.Errors[0].NativeError;

                RsaResponse errok = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error_num, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
            catch (HttpResponseException hre)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse errok = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
        }      

        /// <summary>
        /// Richiesta lista codici dal database.
        /// </summary>
        /// <param name="top">
        /// Numero di risultati massimi da visualizzare. Se omesso oppure è uguale a 0<br/>
        /// restituisce tutti i risultati.
        /// </param>
        /// <param name="skip">
        /// Numero di risultati da saltare dall'inizio. Se omesso oppure è uguale a 0<br/>
        /// non salta nessun risultato.
        /// </param>
        /// <param name="orderby">
        /// Campo di ordinamento in SQL (es. crs_name ASC|DESC).
        /// </param>
        /// <param name="search">
        /// Parola da ricercare nel codice e nella descrizione.
        /// </param>
        /// <param name="filter">
        /// Codice WHERE SQL. In caso sia presente filter viene concatenato come<br/>
        /// WHERE + filter. Es. WHERE crs_code = 'A'
        /// </param>
        /// <param name="inlinecount">
        /// Richiesta di <seealso cref="FacileJson.RecordsTotal"/> (numero di record totali)<br/>
        /// globale, senza i LIMIT del TOP e SKIP.<br/>
        /// E' da utilizzare soltanto in caso di scenari di impaginazione.
        /// </param>
        /// <returns>Oggetto di tipo <seealso cref="FacileJson{CausaliRespingimentiDb}"/> contenente<br/>
        /// la lista codici.
        /// </returns>
        /// <response code="200">Ok. Restituisce un <seealso cref="FacileJson{CausaliRespingimentiDb}"/><br/>
        /// con la risposta della richiesta.
        /// </response>
        /// <response code="403">Forbidden. Viene restituito un <seealso cref="RsaResponse"/> con informazioni<br/>
        /// riguardanti l'errore.
        /// </response>
        /// <response code="401">Unauthorized. Viene restituito in caso di fallimento durante l'autenticazione<br/>
        /// da parte del server: utente non autorizzato, errore durante la verifica del<br/>
        /// token JWT, rsa_utente disabilitato o non abilitato.
        /// </response>
        /// <response code="500">InternalServerException. Viene restituito un oggetto di tipo <seealso cref="RsaResponse"/><br/>
        /// con informazioni dell'errore. È possibile che sia stata generata una<br/>
        /// eccezione sul server. Per maggiori informazioni fare riferimento<br/>
        /// alla documentazione di RSA Webservice in <seealso cref="RsaResponse"/>.
        /// </response>
        [Route("api/rentri/causali-respingimenti/get")]
        public FacileJson<CausaliRespingimentiDb> GetList(
            int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            try
            {
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    FacileJson<CausaliRespingimentiDb> output = new FacileJson<CausaliRespingimentiDb>();
                    
                    conn.Open();

                    var comm = new OdbcCommand
                    {
                        Connection = conn,
                    };

                    string search_sql = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote();

                    // se richiesta inlinecount vengono contati il numero di risultati totali
                    long iCount = 0;
                    if (inlinecount == true)
                    {
                        string sql_tot = $"SELECT COUNT(*) FROM admin.respingimenti";

                        // where
                        if (string.IsNullOrWhiteSpace(filter))
                            sql_tot += $" WHERE crs_id <> 0";
                        else
                            sql_tot += $" WHERE crs_id <> 0 AND ({filter})";

                        // search
                        if (!string.IsNullOrWhiteSpace(search_sql))
                            sql_tot += $" AND (UPPER(crs_name) LIKE {search_sql} OR UPPER(crs_code) LIKE {search_sql})";

                        comm.CommandText = DbUtils.QueryAdapt(sql_tot);
                        iCount = Convert.ToInt64(comm.ExecuteScalar());
                    }

                    string sql = $"SELECT * FROM admin.respingimenti";

                    // where
                    if (string.IsNullOrWhiteSpace(filter))
                        sql += $" WHERE crs_id <> 0";
                    else
                        sql += $" WHERE crs_id <> 0 AND ({filter})";

                    // search
                    if (!string.IsNullOrWhiteSpace(search_sql))
                        sql += $" AND (UPPER(crs_name) LIKE {search_sql} OR UPPER(crs_code) LIKE {search_sql})";

                    // order
                    if (string.IsNullOrWhiteSpace(orderby))
                        sql += $" ORDER BY crs_id";
                    else if (!orderby.IsOrderByList())
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                    else
                        sql += $" ORDER BY {orderby}";

                    comm.CommandText = DbUtils.QueryAdapt(sql, top, skip); ;
                    OdbcDataReader reader = comm.ExecuteReader();

                    while (reader.Read())
                    {
                        CausaliRespingimentiDb causale = new CausaliRespingimentiDb();
                        DbUtils.SqlRead(ref reader, ref causale);

                        if (output.Data == null) output.Data = new List<CausaliRespingimentiDb>();
                        output.Data.Add(causale);
                        output.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();
                    if (inlinecount == true) output.RecordsTotal = iCount;
                    return output;
                }
            }
            catch (RsaException exr)
            {
                RsaResponse errok = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
            catch (OdbcException exo)
            {
                int error_num = 0;
                if (exo.Errors.Count > 0) error_num = exo.Errors[0].NativeError;

                RsaResponse errok = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error_num, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
            catch (HttpResponseException hre)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse errok = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
        }


        /// <summary>
        /// Richiede un singolo record.
        /// </summary>
        /// <param name="codice">
        /// Il codice da richiedere.
        /// </param>
        /// <returns>Oggetto di tipo <seealso cref="FacileJson{CausaliRespingimentiDb}"/> con<br/>
        /// il codice cercato.
        /// </returns>
        /// <response code="200">Ok. Restituisce un <seealso cref="FacileJson{CausaliRespingimentiDb}"/><br/>
        /// con la risposta della richiesta.
        /// </response>
        /// <response code="403">Forbidden. Viene restituito un <seealso cref="RsaResponse"/> con informazioni<br/>
        /// riguardanti l'errore.
        /// </response>
        /// <response code="401">Unauthorized. Viene restituito in caso di fallimento durante l'autenticazione<br/>
        /// da parte del server: utente non autorizzato, errore durante la verifica del<br/>
        /// token JWT, rsa_utente disabilitato o non abilitato.
        /// </response>
        /// <response code="500">InternalServerException. Viene restituito un oggetto di tipo <seealso cref="RsaResponse"/><br/>
        /// con informazioni dell'errore. È possibile che sia stata generata una<br/>
        /// eccezione sul server. Per maggiori informazioni fare riferimento<br/>
        /// alla documentazione di RSA Webservice in <seealso cref="RsaResponse"/>.
        /// </response>
        [HttpGet]
        [Route("api/rentri/causali-respingimenti/get/{codice}")]
        public FacileJson<CausaliRespingimentiDb> Get(int codice)
        {
            try
            {
                FacileJson<CausaliRespingimentiDb> output = new FacileJson<CausaliRespingimentiDb>();
                CausaliRespingimentiDb causale = new CausaliRespingimentiDb();
                OdbcCommand comm = null;

                if (CausaliRespingimentiDb.Search(ref comm, codice, ref causale))
                {
                    if (output.Data == null) output.Data = new List<CausaliRespingimentiDb>();
                    output.Data.Add(causale);
                    output.RecordsTotal++;
                }

                return output;
            }
            catch (RsaException exr)
            {
                RsaResponse errok = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
            catch (OdbcException exo)
            {
                int error_num = 0;
                if (exo.Errors.Count > 0) error_num = exo.Errors[0].NativeError;

                RsaResponse errok = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error_num, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
            catch (HttpResponseException hre)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse errok = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
        }

        /// <summary>
        /// Richiede codici a partire da una data di ultimo aggiornamento con<br/>
        /// paginazione (per la sincronizzazione).
        /// </summary>
        /// <param name="limit">
        /// Numero di risultati massimi da visualizzare. Se omesso oppure è uguale a 0<br/>
        /// restituisce tutti i risultati.
        /// </param>
        /// <param name="offset">
        /// Numero di risultati da saltare dall'inizio. Se omesso oppure è uguale a 0<br/>
        /// non salta nessun risultato.
        /// </param>
        /// <param name="data">
        /// Data da filtrare per sincronizzare i risultati a partire da quella data.
        /// </param>
        /// <returns>Oggetto di tipo <seealso cref="FacileJson{CausaliRespingimentiDb}"/> contenente<br/>
        /// i codici.
        /// </returns>
        /// <response code="200">Ok. Restituisce un <seealso cref="FacileJson{CausaliRespingimentiDb}"/><br/>
        /// con la risposta della richiesta.
        /// </response>
        /// <response code="403">Forbidden. Viene restituito un <seealso cref="RsaResponse"/> con informazioni<br/>
        /// riguardanti l'errore.
        /// </response>
        /// <response code="401">Unauthorized. Viene restituito in caso di fallimento durante l'autenticazione<br/>
        /// da parte del server: utente non autorizzato, errore durante la verifica del<br/>
        /// token JWT, rsa_utente disabilitato o non abilitato.
        /// </response>
        /// <response code="500">InternalServerException. Viene restituito un oggetto di tipo <seealso cref="RsaResponse"/><br/>
        /// con informazioni dell'errore. È possibile che sia stata generata una<br/>
        /// eccezione sul server. Per maggiori informazioni fare riferimento<br/>
        /// alla documentazione di RSA Webservice in <seealso cref="RsaResponse"/>.
        /// </response>
        [HttpGet]
        [Route("api/rentri/causali-respingimenti/getforsync")]
        [Route("api/rentri/causali-respingimenti/getforsync/{limit}")]
        [Route("api/rentri/causali-respingimenti/getforsync/{limit}/{offset}")]
        [Route("api/rentri/causali-respingimenti/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<CausaliRespingimentiDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    FacileJson<CausaliRespingimentiDb> output = new FacileJson<CausaliRespingimentiDb>();

                    conn.Open();

                    var comm = new OdbcCommand
                    {
                        Connection = conn,
                    };

                    if (data.HasValue)
                    {
                        comm.CommandText = DbUtils.QueryAdapt(
                            "SELECT * FROM admin.respingimenti " +
                            "WHERE crs_last_update >= ? " +
                            "ORDER BY crs_last_update"
                            , limit, offset);
                        comm.Parameters.Clear();
                        comm.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        comm.CommandText = DbUtils.QueryAdapt(
                            "SELECT * FROM admin.respingimenti " +
                            "ORDER BY crs_id"
                            , limit, offset);
                        comm.Parameters.Clear();
                    }

                    OdbcDataReader reader = comm.ExecuteReader();
                    while (reader.Read())
                    {
                        CausaliRespingimentiDb causale = new CausaliRespingimentiDb();
                        DbUtils.SqlRead(ref reader, ref causale);

                        if (output.Data == null) output.Data = new List<CausaliRespingimentiDb>();
                        output.Data.Add(causale);
                        output.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();

                    return output;
                }
            }
            catch (RsaException exr)
            {
                RsaResponse errok = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
            catch (OdbcException exo)
            {
                int error_num = 0;
                if (exo.Errors.Count > 0) error_num = exo.Errors[0].NativeError;

                RsaResponse errok = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error_num, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
            catch (HttpResponseException hre)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse errok = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
        }        

        /// <summary>
        /// Scrive i codici ricevuti dalla sincronizzazione.
        /// </summary>
        /// <param name="value">
        /// Oggetto di tipo <seealso cref="FacileJson{CausaliRespingimentiDb}"/><br/>
        /// dove la proprietà <seealso cref="FacileJson{T}.Data"/><br/>
        /// è una lista di tipo <seealso cref="CausaliRespingimentiDb"/> da scrivere su DB.<br/>
        /// </param>
        /// <returns>Oggetto di tipo <seealso cref="FacileJson{TableSync}"/> con l'esito<br/>
        /// della scrittura di ogni record.
        /// </returns>
        /// <response code="200">Ok. Restituisce un <seealso cref="FacileJson{TableSync}"/><br/>
        /// con la risposta della richiesta.
        /// </response>
        /// <response code="400">BadRequest. Restituisce un <seealso cref="HttpResponseException"/><br/>
        /// con status 400 (BadRequest) nel caso in cui vi fossero parametri di<br/>
        /// input non validi o nulli.
        /// </response>
        /// <response code="403">Forbidden. Viene restituito un <seealso cref="RsaResponse"/> con informazioni<br/>
        /// riguardanti l'errore.
        /// </response>
        /// <response code="401">Unauthorized. Viene restituito in caso di fallimento durante l'autenticazione<br/>
        /// da parte del server: utente non autorizzato, errore durante la verifica del<br/>
        /// token JWT, rsa_utente disabilitato o non abilitato.
        /// </response>
        /// <response code="500">InternalServerException. Viene restituito un oggetto di tipo <seealso cref="RsaResponse"/><br/>
        /// con informazioni dell'errore. È possibile che sia stata generata una<br/>
        /// eccezione sul server. Per maggiori informazioni fare riferimento<br/>
        /// alla documentazione di RSA Webservice in <seealso cref="RsaResponse"/>.
        /// </response>
        [HttpPost]
        [Route("api/rentri/causali-respingimenti/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<CausaliRespingimentiDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {                    
                    conn.Open();                    

                    var comm = new OdbcCommand
                    {
                        Connection = conn,
                    };

                    FacileJson<TableSync> output = new FacileJson<TableSync>();

                    foreach (CausaliRespingimentiDb item in value.Data)
                    {
                        CausaliRespingimentiDb causale = item;
                        TableSync sync = new TableSync();
                        sync.codice = causale.crs_id;
                        try
                        {
                            object pk = null;
                            DbUtils.SqlWrite(ref comm, CausaliRespingimentiDb.Write, DbMessage.DB_BULK_INS, ref causale, ref pk, false);
                        }
                        catch (RsaException exr)
                        {
                            sync.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                        }
                        catch (OdbcException exo)
                        {
                            int error_num = 0;
                            if (exo.Errors.Count > 0) error_num = exo.Errors[0].NativeError;

                            sync.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error_num, exo.Message, exo.StackTrace);
                        }
                        catch (Exception e)
                        {
                            sync.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                        }

                        if (output.Data == null) output.Data = new List<TableSync>();
                        output.Data.Add(sync);
                        output.RecordsTotal++;
                    }

                    conn.Close();
                    return output;
                }
            }
            catch (RsaException exr)
            {
                RsaResponse errok = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
            catch (OdbcException exo)
            {
                int error_num = 0;
                if (exo.Errors.Count > 0) error_num = exo.Errors[0].NativeError;

                RsaResponse errok = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error_num, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
            catch (HttpResponseException hre)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse errok = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
        }

        // - POST -----------------------------------------------------
        /// <summary>
        /// Inserisce nuovi codici nel database.
        /// </summary>
        /// <param name="value">
        /// Oggetto di tipo <seealso cref="FacileJson{CausaliRespingimentiDb}"/><br/>
        /// dove la proprietà <seealso cref="FacileJson{T}.Data"/><br/>
        /// è una lista di tipo <seealso cref="CausaliRespingimentiDb"/> da inserire su DB.<br/>
        /// </param>
        /// <returns>Oggetto di tipo <seealso cref="FacileJson{CausaliRespingimentiDb}"/> indicante la<br/>
        /// buona riuscita o meno dell'operazione.
        /// </returns>
        /// <response code="200">Ok. Restituisce un <seealso cref="FacileJson{CausaliRespingimentiDb}"/><br/>
        /// con la risposta della richiesta.
        /// </response>
        /// <response code="400">BadRequest. Restituisce un <seealso cref="HttpResponseException"/><br/>
        /// con status 400 (BadRequest) nel caso in cui vi fossero parametri di<br/>
        /// input non validi o nulli.
        /// </response>
        /// <response code="403">Forbidden. Viene restituito un <seealso cref="RsaResponse"/> con informazioni<br/>
        /// riguardanti l'errore.
        /// </response>
        /// <response code="401">Unauthorized. Viene restituito in caso di fallimento durante l'autenticazione<br/>
        /// da parte del server: utente non autorizzato, errore durante la verifica del<br/>
        /// token JWT, rsa_utente disabilitato o non abilitato.
        /// </response>
        /// <response code="500">InternalServerException. Viene restituito un oggetto di tipo <seealso cref="RsaResponse"/><br/>
        /// con informazioni dell'errore. È possibile che sia stata generata una<br/>
        /// eccezione sul server. Per maggiori informazioni fare riferimento<br/>
        /// alla documentazione di RSA Webservice in <seealso cref="RsaResponse"/>.
        /// </response>
        [HttpPost]
        [Route("api/rentri/causali-respingimenti/post")]
        public FacileJson<CausaliRespingimentiDb> Post([FromBody] FacileJson<CausaliRespingimentiDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();                    

                    var comm = new OdbcCommand
                    {
                        Connection = conn,
                    };

                    FacileJson<CausaliRespingimentiDb> output = new FacileJson<CausaliRespingimentiDb>();

                    foreach (CausaliRespingimentiDb causale in value.Data)
                    {
                        object id = null;
                        CausaliRespingimentiDb pk = causale;
                        pk.crs_code = pk.crs_code?.Trim();
                        pk.crs_name = pk.crs_name?.Trim();

                        if (string.IsNullOrWhiteSpace(pk.crs_code))
                        {
                            if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                            else continue;
                        }

                        if (string.IsNullOrWhiteSpace(pk.crs_name))
                        {
                            if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            else continue;
                        }

                        DbUtils.SqlWrite(ref comm, CausaliRespingimentiDb.Write, DbMessage.DB_INSERT, ref pk, ref id);

                        if (output.Data == null) output.Data = new List<CausaliRespingimentiDb>();
                        output.Data.Add(pk);
                        output.RecordsTotal++;
                    }

                    conn.Close();
                    return output;
                }
            }
            catch (RsaException exr)
            {
                RsaResponse errok = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
            catch (OdbcException exo)
            {
                int error_num = 0;
                if (exo.Errors.Count > 0) error_num = exo.Errors[0].NativeError;

                RsaResponse errok = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error_num, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
            catch (HttpResponseException hre)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse errok = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
        }		

        // - PUT ------------------------------------------------------
        /// <summary>
        /// Aggiorna i dati relativi ad un codice.
        /// </summary>
        /// <param name="id">
        /// Id del record da aggiornare.
        /// </param>
        /// <param name="value">
        /// Oggetto di tipo <seealso cref="FacileJson{CausaliRespingimentiDb}"/><br/>
        /// dove la proprietà <seealso cref="FacileJson{T}.Data"/><br/>
        /// è una lista (ma in questo caso c'è un solo record) di tipo <seealso cref="CausaliRespingimentiDb"/>.<br/>
        /// </param>
        /// <returns>Oggetto di tipo <seealso cref="FacileJson{CausaliRespingimentiDb}"/> indicante la<br/>
        /// buona riuscita o meno dell'operazione.
        /// </returns>
        /// <response code="200">Ok. Restituisce un <seealso cref="FacileJson{CausaliRespingimentiDb}"/><br/>
        /// con la risposta della richiesta.
        /// </response>
        /// <response code="400">BadRequest. Restituisce un <seealso cref="HttpResponseException"/><br/>
        /// con status 400 (BadRequest) nel caso in cui vi fossero parametri di<br/>
        /// input non validi o nulli.
        /// </response>
        /// <response code="403">Forbidden. Viene restituito un <seealso cref="RsaResponse"/> con informazioni<br/>
        /// riguardanti l'errore.
        /// </response>
        /// <response code="401">Unauthorized. Viene restituito in caso di fallimento durante l'autenticazione<br/>
        /// da parte del server: utente non autorizzato, errore durante la verifica del<br/>
        /// token JWT, rsa_utente disabilitato o non abilitato.
        /// </response>
        /// <response code="500">InternalServerException. Viene restituito un oggetto di tipo <seealso cref="RsaResponse"/><br/>
        /// con informazioni dell'errore. È possibile che sia stata generata una<br/>
        /// eccezione sul server. Per maggiori informazioni fare riferimento<br/>
        /// alla documentazione di RSA Webservice in <seealso cref="RsaResponse"/>.
        /// </response>
        [HttpPut]
        [Route("api/rentri/causali-respingimenti/put/{id}")]
        public FacileJson<CausaliRespingimentiDb> Put(int id, [FromBody] FacileJson<CausaliRespingimentiDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                FacileJson<CausaliRespingimentiDb> output = new FacileJson<CausaliRespingimentiDb>();
                CausaliRespingimentiDb causale = value.Data[0];
                if (causale.crs_id != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                causale.crs_code = causale.crs_code?.Trim();
                causale.crs_name = causale.crs_name?.Trim();
                if (string.IsNullOrWhiteSpace(causale.crs_code)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                if (string.IsNullOrWhiteSpace(causale.crs_name)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                object id2 = null;
                DbUtils.SqlWrite(CausaliRespingimentiDb.Write, DbMessage.DB_UPDATE, ref causale, ref id2, joined: false);

                if (output.Data == null) output.Data = new List<CausaliRespingimentiDb>();
                output.Data.Add(causale);
                output.RecordsTotal++;

                return output;
            }

            catch (RsaException exr)
            {
                RsaResponse errok = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
            catch (OdbcException exo)
            {
                int error_num = 0;
                if (exo.Errors.Count > 0) error_num = exo.Errors[0].NativeError;

                RsaResponse errok = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error_num, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
            catch (HttpResponseException hre)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse errok = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
        }        

		// - PATCH ----------------------------------------------------
		/// <summary>
		/// Aggiorna i dati relativi ad un codice.
		/// </summary>
		/// <param name="id">
		/// Id del record da aggiornare.
		/// </param>
		/// <param name="value">
		/// Oggetto fatto a mano di tipo <seealso cref="GenericJson"/><br/>
		/// dove la proprietà <seealso cref="GenericJson.Data"/><br/>
		/// è una lista (ma in questo caso c'è un solo record) di tipo <seealso cref="CausaliRespingimentiDb"/>.<br/>
		/// </param>
		/// <returns>Oggetto di tipo <seealso cref="FacileJson{CausaliRespingimentiDb}"/> indicante la<br/>
		/// buona riuscita o meno dell'operazione.
		/// </returns>
		/// <response code="200">Ok. Restituisce un <seealso cref="FacileJson{CausaliRespingimentiDb}"/><br/>
		/// con la risposta della richiesta.
		/// </response>
		/// <response code="400">BadRequest. Restituisce un <seealso cref="HttpResponseException"/><br/>
		/// con status 400 (BadRequest) nel caso in cui vi fossero parametri di<br/>
		/// input non validi o nulli.
		/// </response>
		/// <response code="403">Forbidden. Viene restituito un <seealso cref="RsaResponse"/> con informazioni<br/>
		/// riguardanti l'errore.
		/// </response>
		/// <response code="401">Unauthorized. Viene restituito in caso di fallimento durante l'autenticazione<br/>
		/// da parte del server: utente non autorizzato, errore durante la verifica del<br/>
		/// token JWT, rsa_utente disabilitato o non abilitato.
		/// </response>
		/// <response code="500">InternalServerException. Viene restituito un oggetto di tipo <seealso cref="RsaResponse"/><br/>
		/// con informazioni dell'errore. È possibile che sia stata generata una<br/>
		/// eccezione sul server. Per maggiori informazioni fare riferimento<br/>
		/// alla documentazione di RSA Webservice in <seealso cref="RsaResponse"/>.
		/// </response>
		[HttpPatch]
        [Route("api/rentri/causali-respingimenti/patch/{id}")]
        public FacileJson<CausaliRespingimentiDb> Patch(int id, [FromBody] GenericJson value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();

                    var comm = new OdbcCommand
                    {
                        Connection = conn,
                    };

                    FacileJson<CausaliRespingimentiDb> output = new FacileJson<CausaliRespingimentiDb>();

                    CausaliRespingimentiDb codice = new CausaliRespingimentiDb();
                    if (!CausaliRespingimentiDb.Search(ref comm, id, ref codice))
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    DbUtils.MapField(ref codice, value.Data[0]);
                    if (codice.crs_id != id)
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                    codice.crs_code = codice.crs_code?.Trim();
                    codice.crs_name = codice.crs_name?.Trim();
                    if (string.IsNullOrWhiteSpace(codice.crs_code)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
                    if (string.IsNullOrWhiteSpace(codice.crs_name)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                    object id2 = null;
                    DbUtils.SqlWrite(ref comm, CausaliRespingimentiDb.Write, DbMessage.DB_UPDATE, ref codice, ref id2);

                    if (output.Data == null) output.Data = new List<CausaliRespingimentiDb>();
                    output.Data.Add(codice);
                    output.RecordsTotal++;

                    conn.Close();
                    return output;
                }
            }
            catch (RsaException exr)
            {
                RsaResponse errok = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
            catch (OdbcException exo)
            {
                int error_num = 0;
                if (exo.Errors.Count > 0) error_num = exo.Errors[0].NativeError;

                RsaResponse errok = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error_num, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
            catch (HttpResponseException hre)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse errok = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
        }
        

        // - DELETE ------------------------------------------------------
        /// <summary>
        /// Elimina un codice dal database.
        /// </summary>
        /// <param name="id">
        /// Id del record da eliminare.
        /// </param>        
        /// <response code="200">Ok. Il codice è stato eliminato.
        /// </response>
        /// <response code="404">NotFound. Il codice richiesto non esiste.
        /// </response>
        /// <response code="403">Forbidden. Viene restituito un <seealso cref="RsaResponse"/> con informazioni<br/>
        /// riguardanti l'errore.
        /// </response>
        /// <response code="401">Unauthorized. Viene restituito in caso di fallimento durante l'autenticazione<br/>
        /// da parte del server: utente non autorizzato, errore durante la verifica del<br/>
        /// token JWT, rsa_utente disabilitato o non abilitato.
        /// </response>
        /// <response code="500">InternalServerException. Viene restituito un oggetto di tipo <seealso cref="RsaResponse"/><br/>
        /// con informazioni dell'errore. È possibile che sia stata generata una<br/>
        /// eccezione sul server. Per maggiori informazioni fare riferimento<br/>
        /// alla documentazione di RSA Webservice in <seealso cref="RsaResponse"/>.
        /// </response>
        [HttpDelete]
        [Route("api/rentri/causali-respingimenti/delete/{id}")]
        public void Delete(int id)
        {
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();

                    var comm = new OdbcCommand
                    {
                        Connection = conn,
                    };

                    CausaliRespingimentiDb codice = new CausaliRespingimentiDb();
                    if (!CausaliRespingimentiDb.Search(ref comm, id, ref codice))
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    object id2 = null;
                    DbUtils.SqlWrite(ref comm, CausaliRespingimentiDb.Write, DbMessage.DB_DELETE, ref codice, ref id2, joined: false);
                }
            }
            catch (RsaException exr)
            {
                if (exr.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse errok = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, errok);
                }
                else
                {
                    RsaResponse errok = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
                }
            }
            catch (OdbcException exo)
            {
                int error_num = 0;
                if (exo.Errors.Count > 0) error_num = exo.Errors[0].NativeError;

                RsaResponse errok = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error_num, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
            catch (HttpResponseException hre)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse errok = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errok);
            }
        }
    }
}
