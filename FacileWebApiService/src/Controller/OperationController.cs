/*
 * Exposes the admin.operatio table over HTTP with four actions: a full listing, a lookup by a
 * four-part key, a bulk insert sent by a sync client, and a delete by the same key. Each action
 * opens its own ODBC connection from connection string 0 and binds one command to it. It then
 * passes that command to DbUtils or OperationDb helpers, which read rows into OperationDb objects
 * or write them. Results are wrapped in FacileJson, where each added item raises RecordsTotal by
 * one. Failures become HttpResponseException carrying an RsaResponse, and the status code for each
 * exception type differs from action to action.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
  /// <summary>
  /// CORS allows any origin, header and method for every action in this controller.
  /// </summary>
  [EnableCors(origins: "*", headers: "*", methods: "*")]
  public class OperationController : RsaApiController
  {
    /// <summary>
    /// Returns every row unpaged and unfiltered; Data is null when the table is empty.
    /// </summary>
    public FacileJson<OperationDb> Get()
    {
      try
      {
        // The using block disposes the connection even when an exception leaves early; the reader
        // is not in a using, so on an error path it is closed only through the connection.
        using (OdbcConnection odbcCon = new OdbcConnection(DbUtils.GetConnectionString(0)))
        {
          odbcCon.Open();


          OdbcCommand odbcCmd = new OdbcCommand() { Connection = odbcCon };

          FacileJson<OperationDb> result = new FacileJson<OperationDb>();

 
          odbcCmd.CommandText = DbUtils.QueryAdapt(@"SELECT * FROM admin.operatio");
          OdbcDataReader odbcRead = odbcCmd.ExecuteReader();

          while (odbcRead.Read())
          {
            OperationDb value = new OperationDb();
            // Each row object is initialized before SqlRead fills it.
            DbUtils.Initialize(ref value);

            DbUtils.SqlRead(ref odbcRead, ref value);

            if (result.Data == null)
            {
              result.Data = new List<OperationDb>();
            }

            result.Data.Add(value);
            // After three rows, Data.Count and RecordsTotal are both 3, which is the count match
            // that the POST actions later demand from clients.
            result.RecordsTotal++;
          }

          // The reader is closed before the connection because an open reader keeps the connection
          // busy.
          odbcRead.Close();

          odbcCon.Close();

          return result;
        }
      }
      catch (RsaException ex1)
      {
        // In this action a custom data-layer error maps to 500, while the keyed GET and the POST
        // map the same exception to 501.
        RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex1.GetError(), ex1.Message, ex1.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }
      catch (OdbcException odbcex2)
      {
        int codErr = 0;

        // Only the driver's native code of the first error entry is kept, cast to int; an
        // OdbcException with an empty Errors collection reports 0.
        if (odbcex2.Errors.Count > 0)
        {
          codErr = (int)odbcex2.Errors[0].NativeError;
        }

        RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codErr, odbcex2.Message, odbcex2.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }
      catch (HttpResponseException ex)
      {
        Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex3)
      {
        RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex3.Message, ex3.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }
    }


    [HttpGet]
    [Route("api/operation/getbyid/{codice}/{store}/{cassa}/{table}")]
    public FacileJson<OperationDb> Get(int codice, int store, int cassa, int table)
    {
      try
      {
        using (OdbcConnection odbcCon = new OdbcConnection(DbUtils.GetConnectionString(0)))
        {
          odbcCon.Open();


          OdbcCommand odbcCmd = new OdbcCommand() { Connection = odbcCon };

          FacileJson<OperationDb> result = new FacileJson<OperationDb>();
          OperationDb value = new OperationDb();
          // Search fills value through ref and returns whether a row exists. A missing key gives a
          // normal response with Data null and RecordsTotal 0, not a 404 as in Delete.
          if (OperationDb.Search(ref odbcCmd, codice, store, cassa, table, ref value))
          {
           
            // result was created just above, so Data is always null here, and the list holds only
            // the single found record.
            if (result.Data == null)
            {
              result.Data = new List<OperationDb>();
            }

            result.Data.Add(value);
            result.RecordsTotal++;
          }


          odbcCon.Close();


          return result;
        }
      }
      catch (RsaException ex1)
      {
        RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex1.GetError(), ex1.Message, ex1.GetStackTrace());
        // In this action a custom error gives 501, an ODBC failure 502, and any other exception
        // 503.
        throw CreateHttpResponseException(HttpStatusCode.NotImplemented, response);
      }
      catch (OdbcException odbcex2)
      {
        int codErr = 0;

        if (odbcex2.Errors.Count > 0)
        {
          codErr = (int)odbcex2.Errors[0].NativeError;
        }

        RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codErr, odbcex2.Message, odbcex2.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.BadGateway, response);
      }
      catch (HttpResponseException ex)
      {
        Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex3)
      {
        RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex3.Message, ex3.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.ServiceUnavailable, response);
      }
    }

 

    [HttpPost]
    [Route("api/operation/postfromsync")]
    public FacileJson<OperationDb> PostFromSync([FromBody] FacileJson<OperationDb> value)
    {
      // These checks run before any connection is opened and outside the try, so the
      // HttpResponseException handler below does not log them.
      if (value == null)
      {
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
      }

      if (value.Data == null)
      {
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
      }

      // For example, RecordsTotal 3 with two items in Data is rejected with 400.
      if (value.Data.Count != value.RecordsTotal)
      {
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
      }

      try
      {
        using (OdbcConnection odbcCon = new OdbcConnection(DbUtils.GetConnectionString(0)))
        {
          odbcCon.Open();


          OdbcCommand odbcCmd = new OdbcCommand() { Connection = odbcCon };

          FacileJson<OperationDb> result = new FacileJson<OperationDb>();

          // No catch is placed per record: the first failing insert ends the loop, and the error
          // response lists none of the records. The PostFromSync in RiclassifController instead
          // reports an outcome for each record.
          foreach (var item in value.Data)
          {
            // The item is copied to a local because a foreach iteration variable cannot be passed
            // by ref.
            OperationDb record = item;

            object param = null;

            // The extra true argument is passed only on this insert; the record is passed by ref,
            // so the returned list holds whatever SqlWrite leaves in it.
            DbUtils.SqlWrite(ref odbcCmd, OperationDb.Write, DbMessage.DB_BULK_INS, ref record, ref param, true);

            if (result.Data == null)
            {
              result.Data = new List<OperationDb>();
            }

            // The inserted records themselves are echoed back, in input order.
            result.Data.Add(record);
            result.RecordsTotal++;
          }


          odbcCon.Close();

          return result;
        }
      }
      catch (RsaException ex1)
      {
        RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex1.GetError(), ex1.Message, ex1.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.NotImplemented, response);
      }
      catch (OdbcException odbcex2)
      {
        int codErr = 0;

        if (odbcex2.Errors.Count > 0)
        {
          codErr = (int)odbcex2.Errors[0].NativeError;
        }

        RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codErr, odbcex2.Message, odbcex2.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.BadGateway, response);
      }
      catch (HttpResponseException ex)
      {
        Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex3)
      {
        RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex3.Message, ex3.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.ServiceUnavailable, response);
      }
    }
    /// <summary>
    /// On success the action returns nothing, so Web API sends an empty 204 response.
    /// </summary>
    [HttpDelete]
    [Route("api/operation/delete/{codice}/{store}/{cassa}/{table}")]
    public void Delete(int codice, int store, int cassa, int table)
    {
      try
      {
        using (OdbcConnection odbcCon = new OdbcConnection(DbUtils.GetConnectionString(0)))
        {
          odbcCon.Open();


          OdbcCommand odbcCmd = new OdbcCommand() { Connection = odbcCon };
          OperationDb record = new OperationDb();

          // The record is loaded first so the delete works on the stored row, and a missing key
          // becomes a 404 instead of a silent no-op.
          bool exists = OperationDb.Search(ref odbcCmd, codice, store, cassa, table, ref record);

          if (!exists)
          {
            // Thrown inside the try, this reaches the HttpResponseException handler below, which
            // logs it and rethrows it keeping the 404.
            throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.NotFound, "Risorsa non trovata"));
          }

          object param = null;

          // The delete is driven by the record that Search loaded, through the same SqlWrite entry
          // point used for inserts, with DB_DELETE selecting the operation.
          DbUtils.SqlWrite(ref odbcCmd, OperationDb.Write, DbMessage.DB_DELETE, ref record, ref param);

          odbcCon.Close();
        }
      }
      catch (RsaException rsex)
      {
        // A CancelErr from the data layer is reported as 403 Forbidden; any other custom error
        // gives 500.
        if (rsex.ErrorCode == RsaException.CancelErr)
        {
          RsaResponse r2 = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsex.GetError(), rsex.Message, rsex.GetStackTrace());
          throw CreateHttpResponseException(HttpStatusCode.Forbidden, r2);
        }
        else
        {
          RsaResponse r2 = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsex.GetError(), rsex.Message, rsex.GetStackTrace());
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r2);

        }
      }
      catch (OdbcException odbcex)
      {
        int codErr = 0;

        if (odbcex.Errors.Count > 0)
        {
          codErr = (int)odbcex.Errors[0].NativeError;
        }

        RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codErr, odbcex.Message, odbcex.StackTrace);
        // In Delete, ODBC and generic failures both give 500, unlike the 502 and 503 used by the
        // keyed GET and the POST.
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }
      catch (HttpResponseException ex)
      {
        Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }
    }

  }
}
