using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller.Rentri.Codifiche
{
  [EnableCors(origins: "*", headers: "*", methods: "*")]
  public class CodiciEerController : RsaApiController
  {
    #region Metodi di utilità

    // Creo 1 elemento di tipo json per codici EER
    [HttpGet, Route("api/rentri/codici-eer/blank")]
    public FacileJson<CodiciEerDb> Blank()
    {
      try
      {
        FacileJson<CodiciEerDb> result = new FacileJson<CodiciEerDb>();

        // Blank object
        CodiciEerDb currItem = new CodiciEerDb();

        // Aggiungo al json
        if (result.Data == null)
          result.Data = new List<CodiciEerDb>();
        result.Data.Add(currItem);
        result.RecordsTotal++;

        return result;
      }
      #region catch

      catch (RsaException ex)
      {
        // Errore generico
        RsaResponse evreren = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (OdbcException ex)
      {
        // Errore query (In caso di più errori prendo quello di posizione 0)
        int nativeError = 0;
        if (ex.Errors.Count > 0)
          nativeError = ex.Errors[0].NativeError;
        RsaResponse evreren = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (HttpResponseException ex)
      {
        // Aggiungi al log in caso di errore non gestito, altrimenti ritorna la stessa
        Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        // Errore generico di tipo exception
        RsaResponse evreren = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }

      #endregion catch
    }

    [Route("api/rentri/codici-eer/get")]
    public FacileJson<CodiciEerDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
    {
      try
      {
        if (filter.SqlDangerCheck())
          throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
        using (OdbcConnection SqlCnn = new OdbcConnection(DbUtils.GetConnectionString(0)))
        {
          // Risultato usato
          FacileJson<CodiciEerDb> result = new FacileJson<CodiciEerDb>();

          // Apro connessione
          SqlCnn.Open();

          // Creo il command
          OdbcCommand SqlCmd = new OdbcCommand
          {
            Connection = SqlCnn
          };

          // Ricerca
          string strSearch = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote();

          // Variabili del count
          string sqlQuery;
          long recordsCount = 0;

          // Se devo farmi tornare il numero di elementi disponibili
          if (inlinecount)
          {
            // read count
            sqlQuery = "SELECT COUNT(*) FROM admin.codici_eer";

            // Filtro
            if (string.IsNullOrWhiteSpace(filter))
              // Se filtro vuoto
              sqlQuery += @" WHERE eer_id <> 0";
            else
              // Se filtro passato dall'esterno
              sqlQuery += @" WHERE eer_id <> 0 AND (" + filter + ")";

            // Ricerca
            if (!string.IsNullOrWhiteSpace(strSearch))
              sqlQuery += @" AND (UPPER(eer_name) LIKE " + strSearch + " OR UPPER(eer_code) LIKE " + strSearch + ")";

            // Esegui
            SqlCmd.CommandText = DbUtils.QueryAdapt(sqlQuery);

            // Esecuzione e lettura risultato
            recordsCount = Convert.ToInt64(SqlCmd.ExecuteScalar());
          }

          // Read
          sqlQuery = "SELECT * FROM admin.codici_eer";

          // Filtro
          if (string.IsNullOrWhiteSpace(filter))
            // Se filtro vuoto
            sqlQuery += @" WHERE eer_id <> 0";
          else
            // Se filtro passato dall'esterno
            sqlQuery += @" WHERE eer_id <> 0 AND (" + filter + ")";

          // Ricerca
          if (!string.IsNullOrWhiteSpace(strSearch))
            sqlQuery += @" AND (UPPER(eer_name) LIKE " + strSearch + " OR UPPER(eer_code) LIKE " + strSearch + ")";

          // Ordina
          if (string.IsNullOrWhiteSpace(orderby))
            // Ordinamento di default
            sqlQuery += @" ORDER BY eer_id";
          else if (orderby.IsOrderByList())
            // Ordinamento passato
            sqlQuery += @" ORDER BY " + orderby;
          else
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");

          // Esegui
          SqlCmd.CommandText = DbUtils.QueryAdapt(sqlQuery, top, skip);

          // Lettura risposta query
          OdbcDataReader SqlRes = SqlCmd.ExecuteReader();

          // Scorro i risultati
          while (SqlRes.Read())
          {
            // Creo la classe che verrà mappata con i dati tornati
            CodiciEerDb currItem = new CodiciEerDb();

            // Eseguo la mappatura
            DbUtils.SqlRead(ref SqlRes, ref currItem);

            // Aggiungo al json
            if (result.Data == null)
              result.Data = new List<CodiciEerDb>();
            result.Data.Add(currItem);
            result.RecordsTotal++;
          }

          // Chiudi reader
          SqlRes.Close();

          // Chiudo sempre la connessione
          SqlCnn.Close();

          // Se ritorna il numero di elementi reali
          if (inlinecount)
            result.RecordsTotal = recordsCount;

          // Ritorno stringa json
          return result;
        }
      }
      #region catch

      catch (RsaException ex)
      {
        // Errore generico
        RsaResponse evreren = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (OdbcException ex)
      {
        // Errore query (In caso di più errori prendo quello di posizione 0)
        int nativeError = 0;
        if (ex.Errors.Count > 0)
          nativeError = ex.Errors[0].NativeError;
        RsaResponse evreren = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (HttpResponseException ex)
      {
        // Aggiungi al log in caso di errore non gestito, altrimenti ritorna la stessa
        Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        // Errore generico di tipo exception
        RsaResponse evreren = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }

      #endregion catch
    }

    [HttpGet, Route("api/rentri/codici-eer/get/{codice}")]
    public FacileJson<CodiciEerDb> Get(int codice)
    {
      try
      {
        // Oggetto di ritorno
        FacileJson<CodiciEerDb> result = new FacileJson<CodiciEerDb>();

        // Faccio mappatura dei dati su oggetto
        CodiciEerDb data = new CodiciEerDb();

        // Comando di lettura
        OdbcCommand SqlCmd = null;

        // Cerco il codice EER con quell'ID
        if (CodiciEerDb.Search(ref SqlCmd, codice, ref data) == true)
        {
          // Init
          if (result.Data == null)
            result.Data = new List<CodiciEerDb>();

          // Ritorno i dati
          result.Data.Add(data);
          result.RecordsTotal++;
        }

        // Ritorno stringa json
        return result;
      }
      #region catch

      catch (RsaException ex)
      {
        // Errore generico
        RsaResponse evreren = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (OdbcException ex)
      {
        // Errore query (In caso di più errori prendo quello di posizione 0)
        int nativeError = 0;
        if (ex.Errors.Count > 0)
          nativeError = ex.Errors[0].NativeError;
        RsaResponse evreren = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (HttpResponseException ex)
      {
        // Aggiungi al log in caso di errore non gestito, altrimenti ritorna la stessa
        Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        // Errore generico di tipo exception
        RsaResponse evreren = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }

      #endregion catch
    }

    #endregion Metodi di utilità

    #region Metodi di sync con client virgo

    [HttpGet, Route("api/rentri/codici-eer/getforsync")]
    [Route("api/rentri/codici-eer/getforsync/{limit}")]
    [Route("api/rentri/codici-eer/getforsync/{limit}/{offset}")]
    [Route("api/rentri/codici-eer/getforsync/{limit}/{offset}/{data}")]
    public FacileJson<CodiciEerDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
    {
      try
      {
        using (OdbcConnection SqlCnn = new OdbcConnection(DbUtils.GetConnectionString(0)))
        {
          // Risultato usato
          FacileJson<CodiciEerDb> result = new FacileJson<CodiciEerDb>();

          // Apro connessione
          SqlCnn.Open();

          // Creo il command
          OdbcCommand SqlCmd = new OdbcCommand
          {
            Connection = SqlCnn
          };

          // Query + Data
          if (data.HasValue == true)
          {
            // Query
            SqlCmd.CommandText = "SELECT * FROM admin.codici_eer WHERE eer_last_update >= ? ORDER BY eer_last_update";
            SqlCmd.CommandText = DbUtils.QueryAdapt(SqlCmd.CommandText, limit, offset);

            // Query Param
            SqlCmd.Parameters.Clear();
            SqlCmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
          }
          else
          {
            // Query
            SqlCmd.CommandText = "SELECT * FROM admin.codici_eer ORDER BY eer_id";
            SqlCmd.CommandText = DbUtils.QueryAdapt(SqlCmd.CommandText, limit, offset);
            SqlCmd.Parameters.Clear();
          }

          // Lettura risposta query
          OdbcDataReader SqlRes = SqlCmd.ExecuteReader();

          // Scorro i risultati
          while (SqlRes.Read())
          {
            // Creo la classe che verrà mappata con i dati tornati
            CodiciEerDb currItem = new CodiciEerDb();

            // Eseguo la mappatura
            DbUtils.SqlRead(ref SqlRes, ref currItem);

            // Aggiungo al json
            if (result.Data == null)
              result.Data = new List<CodiciEerDb>();
            result.Data.Add(currItem);
            result.RecordsTotal++;
          }

          // Chiudi reader
          SqlRes.Close();

          // Chiudo sempre la connessione
          SqlCnn.Close();

          // Ritorno stringa json
          return result;
        }
      }
      #region catch

      catch (RsaException ex)
      {
        // Errore generico
        RsaResponse evreren = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (OdbcException ex)
      {
        // Errore query (In caso di più errori prendo quello di posizione 0)
        int nativeError = 0;
        if (ex.Errors.Count > 0)
          nativeError = ex.Errors[0].NativeError;
        RsaResponse evreren = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (HttpResponseException ex)
      {
        // Aggiungi al log in caso di errore non gestito, altrimenti ritorna la stessa
        Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        // Errore generico di tipo exception
        RsaResponse evreren = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }

      #endregion catch
    }

    [HttpPost, Route("api/rentri/codici-eer/postfromsync")]
    public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<CodiciEerDb> value)
    {
      #region Pre-condizioni

      if (value == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

      if (value.Data == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

      if (value.Data.Count != value.RecordsTotal)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

      #endregion Pre-condizioni

      try
      {
        using (OdbcConnection sql = new OdbcConnection(DbUtils.GetConnectionString(0)))
        {
          // Apro connessione
          sql.Open();

          // Creo il command
          OdbcCommand sqlCmd = new OdbcCommand
          {
            Connection = sql
          };

          // Risultato
          FacileJson<TableSync> result = new FacileJson<TableSync>();

          // Eseguo inserimento (senza transazioni perchè non rieseguibili a differenza di metodi http, la lista va riproposta per intero anche se c'è stato un solo errore)
          foreach (CodiciEerDb currItem in value.Data)
          {
            CodiciEerDb data = currItem;
            TableSync resData = new TableSync
            {
              codice = data.eer_id
            };

            try
            {
              // Definisco un eventuale param in input se la scrittura lo richiede
              object param = null;

              // Eseguo la scrittura del dato
              DbUtils.SqlWrite(ref sqlCmd, CodiciEerDb.Write, DbMessage.DB_BULK_INS, ref data, ref param, joined: false, useTransaction: false);
            }
            #region catch

            catch (RsaException ex)
            {
              // Errore generico
              resData.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
            }
            catch (OdbcException ex)
            {
              // Errore query (In caso di più errori prendo quello di posizione 0)
              int nativeError = 0;
              if (ex.Errors.Count > 0)
                nativeError = ex.Errors[0].NativeError;
              resData.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
            }
            catch (Exception ex)
            {
              // Errore generico di tipo exception
              resData.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
            }
            finally
            {
              // Aggiungo al json
              if (result.Data == null)
                result.Data = new List<TableSync>();
              result.Data.Add(resData);
              result.RecordsTotal++;
            }

            #endregion catch
          }

          // Chiudo connessione
          sql.Close();

          // Ritorno il risultato
          return result;
        }
      }
      #region catch

      catch (RsaException ex)
      {
        // Errore generico
        RsaResponse evreren = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (OdbcException ex)
      {
        // Errore query (In caso di più errori prendo quello di posizione 0)
        int nativeError = 0;
        if (ex.Errors.Count > 0)
          nativeError = ex.Errors[0].NativeError;
        RsaResponse evreren = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (HttpResponseException ex)
      {
        // Aggiungi al log in caso di errore non gestito, altrimenti ritorna la stessa
        Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        // Errore generico di tipo exception
        RsaResponse evreren = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }

      #endregion catch
    }

    #endregion Metodi di sync con client virgo

    #region POST - PUT - DELETE (INSERIMENTI, MODIFICHE E CANCELLAZIONI)

    [HttpPost, Route("api/rentri/codici-eer/post")]
    public FacileJson<CodiciEerDb> Post([FromBody] FacileJson<CodiciEerDb> value)
    {
      #region Pre-condizioni

      if (value == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

      if (value.Data == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

      if (value.Data.Count != value.RecordsTotal)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

      #endregion Pre-condizioni

      try
      {
        using (OdbcConnection sql = new OdbcConnection(DbUtils.GetConnectionString(0)))
        {
          // Apro connessione
          sql.Open();

          // Creo il command
          OdbcCommand sqlCmd = new OdbcCommand
          {
            Connection = sql
          };

          // Ok
          FacileJson<CodiciEerDb> result = new FacileJson<CodiciEerDb>();

          // Inserisco
          foreach (CodiciEerDb currData in value.Data)
          {
            // Definisco un eventuale param in input se la scrittura lo richiede
            object param = null;
            CodiciEerDb data = currData;

            // Pulisco campi stringa
            data.eer_code = data.eer_code?.Trim();
            data.eer_name = data.eer_name?.Trim();

            // Controlli
            if (string.IsNullOrWhiteSpace(data.eer_code) == true)
            {
              // Errore solo se c'è un solo elemento da esaminare
              if (value.Data.Count == 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
            }
            else if (string.IsNullOrWhiteSpace(data.eer_name) == true)
            {
              // Errore solo se c'è un solo elemento da esaminare
              if (value.Data.Count == 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
            }
            else
            {
              // Eseguo la scrittura del dato
              DbUtils.SqlWrite(ref sqlCmd, CodiciEerDb.Write, DbMessage.DB_INSERT, ref data, ref param);

              // Aggiungo al json
              if (result.Data == null)
                result.Data = new List<CodiciEerDb>();
              result.Data.Add(data);
              result.RecordsTotal++;
            }
          }

          // Chiudo connessione
          sql.Close();

          // Risultato
          return result;
        }
      }
      #region catch

      catch (RsaException ex)
      {
        // Errore generico
        RsaResponse evreren = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (OdbcException ex)
      {
        // Errore query (In caso di più errori prendo quello di posizione 0)
        int nativeError = 0;
        if (ex.Errors.Count > 0)
          nativeError = ex.Errors[0].NativeError;
        RsaResponse evreren = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (HttpResponseException ex)
      {
        // Aggiungi al log in caso di errore non gestito, altrimenti ritorna la stessa
        Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        // Errore generico di tipo exception
        RsaResponse evreren = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }

      #endregion catch
    }

    [HttpPut, Route("api/rentri/codici-eer/put/{id}")]
    public FacileJson<CodiciEerDb> Put(int id, [FromBody] FacileJson<CodiciEerDb> value)
    {
      #region Pre-condizioni

      if (value == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

      if (value.Data == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

      if (value.Data.Count != value.RecordsTotal)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

      if (value.Data.Count != 1)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

      #endregion Pre-condizioni

      try
      {
        // Ok
        FacileJson<CodiciEerDb> result = new FacileJson<CodiciEerDb>();

        // Dati
        CodiciEerDb data = value.Data[0];

        // Verifico
        if (data.eer_id != id)
          throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

        // Pulisco campi stringa
        data.eer_code = data.eer_code?.Trim();
        data.eer_name = data.eer_name?.Trim();

        // Controlli
        if (string.IsNullOrWhiteSpace(data.eer_code) == true)
          throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
        else if (string.IsNullOrWhiteSpace(data.eer_name) == true)
          throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

        // Eseguo la scrittura del dato
        object param = null;
        DbUtils.SqlWrite(CodiciEerDb.Write, DbMessage.DB_UPDATE, ref data, ref param);

        // Aggiungo al json
        if (result.Data == null)
          result.Data = new List<CodiciEerDb>();
        result.Data.Add(data);
        result.RecordsTotal++;

        // Risultato
        return result;
      }
      #region catch

      catch (RsaException ex)
      {
        // Errore generico
        RsaResponse evreren = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (OdbcException ex)
      {
        // Errore query (In caso di più errori prendo quello di posizione 0)
        int nativeError = 0;
        if (ex.Errors.Count > 0)
          nativeError = ex.Errors[0].NativeError;
        RsaResponse evreren = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (HttpResponseException ex)
      {
        // Aggiungi al log in caso di errore non gestito, altrimenti ritorna la stessa
        Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        // Errore generico di tipo exception
        RsaResponse evreren = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }

      #endregion catch
    }

    [HttpPatch, Route("api/rentri/codici-eer/patch/{id}")]
    public FacileJson<CodiciEerDb> Patch(int id, [FromBody] GenericJson value)
    {
      #region Pre-condizioni

      if (value == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

      if (value.Data == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

      if (value.Data.Count != value.RecordsTotal)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

      if (value.Data.Count != 1)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

      #endregion Pre-condizioni

      try
      {
        using (OdbcConnection sql = new OdbcConnection(DbUtils.GetConnectionString(0)))
        {
          // Apro connessione
          sql.Open();

          // Creo il command
          OdbcCommand sqlCmd = new OdbcCommand
          {
            Connection = sql
          };

          // Ok
          FacileJson<CodiciEerDb> result = new FacileJson<CodiciEerDb>();

          // Recupero il dato da foglio
          CodiciEerDb data = new CodiciEerDb();
          if (CodiciEerDb.Search(ref sqlCmd, id, ref data) == false)
            throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

          // Mappo le proprietà espresse nella patch dell'oggetto
          DbUtils.MapField(ref data, value.Data[0]);

          // Verifico
          if (data.eer_id != id)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

          // Pulisco campi stringa
          data.eer_code = data.eer_code?.Trim();
          data.eer_name = data.eer_name?.Trim();

          // Controlli
          if (string.IsNullOrWhiteSpace(data.eer_code) == true)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
          else if (string.IsNullOrWhiteSpace(data.eer_name) == true)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

          // Eseguo la scrittura del dato
          object param = null;
          DbUtils.SqlWrite(ref sqlCmd, CodiciEerDb.Write, DbMessage.DB_UPDATE, ref data, ref param);

          // Chiudo connessione
          sql.Close();

          // Aggiungo al json
          if (result.Data == null)
            result.Data = new List<CodiciEerDb>();
          result.Data.Add(data);
          result.RecordsTotal++;

          // Risultato
          return result;
        }
      }
      #region catch

      catch (RsaException ex)
      {
        // Errore generico
        RsaResponse evreren = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (OdbcException ex)
      {
        // Errore query (In caso di più errori prendo quello di posizione 0)
        int nativeError = 0;
        if (ex.Errors.Count > 0)
          nativeError = ex.Errors[0].NativeError;
        RsaResponse evreren = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (HttpResponseException ex)
      {
        // Aggiungi al log in caso di errore non gestito, altrimenti ritorna la stessa
        Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        // Errore generico di tipo exception
        RsaResponse evreren = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }

      #endregion catch
    }

    [HttpDelete, Route("api/rentri/codici-eer/delete/{id}")]
    public void Delete(int id)
    {
      try
      {
        using (OdbcConnection sql = new OdbcConnection(DbUtils.GetConnectionString(0)))
        {
          // Apro connessione
          sql.Open();

          // Creo il command
          OdbcCommand sqlCmd = new OdbcCommand
          {
            Connection = sql
          };

          // Recupero il dato da foglio
          CodiciEerDb data = new CodiciEerDb();
          if (CodiciEerDb.Search(ref sqlCmd, id, ref data) == false)
            throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

          // Definisco un eventuale param in input se la scrittura lo richiede
          object param = null;

          // Eseguo la scrittura del dato
          DbUtils.SqlWrite(ref sqlCmd, CodiciEerDb.Write, DbMessage.DB_DELETE, ref data, ref param);
        }
      }
      #region catch

      catch (RsaException ex)
      {
        // Errore personalizzato applicazione
        if (ex.ErrorCode == RsaException.CancelErr)
        {
          RsaResponse rs = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
          throw CreateHttpResponseException(HttpStatusCode.Forbidden, rs);
        }

        // Ritorno il fallimento
        RsaResponse evreren = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (OdbcException ex)
      {
        // Errore query (In caso di più errori prendo quello di posizione 0)
        int nativeError = 0;
        if (ex.Errors.Count > 0)
          nativeError = ex.Errors[0].NativeError;
        RsaResponse evreren = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }
      catch (HttpResponseException ex)
      {
        // Aggiungi al log in caso di errore non gestito, altrimenti ritorna la stessa
        Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        // Errore generico di tipo exception
        RsaResponse evreren = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evreren);
      }

      #endregion catch
    }

    #endregion POST - PUT - DELETE (INSERIMENTI, MODIFICHE E CANCELLAZIONI)
  }
}
