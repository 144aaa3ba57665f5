/*
 * Exposes two HTTP endpoints over the admin.riclass table through ODBC: one reads rows for
 * synchronization, the other inserts rows sent by a client. GetForSync builds a SELECT, passes it
 * with limit and offset through DbUtils.QueryAdapt, and maps each row into a RiclassifDb with
 * DbUtils.SqlRead. PostFromSync checks the request, then writes each record through
 * DbUtils.SqlWrite in bulk-insert mode. A failing record is stored in its own TableSync entry
 * rather than stopping the batch. Connection-level failures become an InternalServerError carrying
 * an RsaResponse.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
  /// <summary>
  /// Any origin, header and method may call these routes from a browser.
  /// </summary>
  [EnableCors(origins: "*", headers: "*", methods: "*")]
  public class RiclassifController : RsaApiController
  {
    /// <summary>
    /// The four routes share one method; omitted segments take the defaults below, and limit and
    /// offset are handed to QueryAdapt unchanged.
    /// </summary>
    [HttpGet]
    [Route("api/riclassif/getforsync")]
    [Route("api/riclassif/getforsync/{limit}")]
    [Route("api/riclassif/getforsync/{limit}/{offset}")]
    [Route("api/riclassif/getforsync/{limit}/{offset}/{data}")]
    public FacileJson<RiclassifDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
    {
      FacileJson<RiclassifDb> result = new FacileJson<RiclassifDb>();

      try
      {
        using (OdbcConnection odbcCon = new OdbcConnection(DbUtils.GetConnectionString(0)))
        {
          odbcCon.Open();


          OdbcCommand odbcCmd = new OdbcCommand() { Connection = odbcCon };


          // With a date, only rows updated at or after it are returned, ordered by update time;
          // without one, the whole table is returned, ordered by the five code columns.
          if (data != null)
          {
            odbcCmd.CommandText = DbUtils.QueryAdapt(@"SELECT * FROM admin.riclass WHERE ric_last_update >= ? ORDER BY ric_last_update", limit, offset);
            odbcCmd.Parameters.Clear();
            // ODBC binds the ? placeholder by position, so the order of parameters matters, not
            // the name "data".
            odbcCmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
          }
          else
          {
            odbcCmd.CommandText = DbUtils.QueryAdapt(@"SELECT * FROM admin.riclass ORDER BY ric_cod1, ric_cod2, ric_cod3, ric_cod4, ric_cod5", limit, offset);
            odbcCmd.Parameters.Clear();
          }

          OdbcDataReader odbcRead = odbcCmd.ExecuteReader();

          while (odbcRead.Read())
          {
            RiclassifDb value = new RiclassifDb();
            DbUtils.SqlRead(ref odbcRead, ref value);

            // Data stays null when no row matches, so an empty result has null Data and
            // RecordsTotal 0.
            if (result.Data == null)
            {
              result.Data = new List<RiclassifDb>();
            }

            result.Data.Add(value);
            // RecordsTotal counts the rows returned in this call, not the rows in the table.
            result.RecordsTotal++;
          }

          odbcRead.Close();

          odbcCon.Close();
        }
      }
      catch (RsaException ex1)
      {
        RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex1.GetError(), ex1.Message, ex1.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }
      catch (OdbcException odbcex2)
      {
        int codErr = 0;

        // Only the first ODBC error supplies the native code; it stays 0 when the list is empty.
        if (odbcex2.Errors.Count > 0)
        {
          codErr = (int)odbcex2.Errors[0].NativeError;
        }

        RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codErr, odbcex2.Message, odbcex2.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }
      catch (HttpResponseException ex)
      {
        // This catch must come before catch (Exception) so an existing HttpResponseException keeps
        // its status instead of being rewrapped as a 500.
        Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");

        throw;
      }
      catch (Exception ex3)
      {
        RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex3.Message, ex3.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }

      return result;
    }

    [HttpPost]
    [Route("api/riclassif/postfromsync")]
    public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<RiclassifDb> value)
    {
      // These checks run before any connection is opened and answer with 400.
      if (value == null)
      {
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
      }

      if (value.Data == null)
      {
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
      }

      // The count must match the list, e.g. three items with RecordsTotal 2 are rejected.
      if (value.Data.Count != value.RecordsTotal)
      {
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
      }

      FacileJson<TableSync> result = new FacileJson<TableSync>();

      try
      {
        using (OdbcConnection odbcCon = new OdbcConnection(DbUtils.GetConnectionString(0)))
        {
          odbcCon.Open();


          OdbcCommand odbcCmd = new OdbcCommand() { Connection = odbcCon };

          foreach (var item in value.Data)
          {
            RiclassifDb record = item;

            TableSync sync = new TableSync();

            // The five codes are joined with hyphens, e.g. A, 1 and three empty codes give
            // "A-1---", so the caller can match each result to its input record.
            sync.codalpha = record.ric_cod1 + "-" + record.ric_cod2 + "-" + record.ric_cod3 + "-" + record.ric_cod4 + "-" + record.ric_cod5;

            // Errors are caught per record, so the loop goes on with the next item on the same
            // command and connection.
            try
            {
              object param = null;

              DbUtils.SqlWrite(ref odbcCmd, RiclassifDb.Write, DbMessage.DB_BULK_INS, ref record, ref param);
            }
            catch (RsaException ex)
            {
              sync.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
            }
            catch (OdbcException odbcex)
            {
              int codErr = 0;

              if (odbcex.Errors.Count > 0)
              {
                codErr = (int)odbcex.Errors[0].NativeError;
              }

              sync.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codErr, odbcex.Message, odbcex.StackTrace);
            }
            catch (Exception ex)
            {
              sync.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
            }
            finally
            {
              // Running in finally gives each input item one result entry, in input order, whether
              // or not its insert failed.
              if (result.Data == null)
              {
                result.Data = new List<TableSync>();
              }

              result.Data.Add(sync);
              result.RecordsTotal++;
            }
          }


          odbcCon.Close();
        }
      }
      catch (RsaException ex)
      {
        RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }
      catch (OdbcException odbcex)
      {
        int codErr = 0;

        if (odbcex.Errors.Count > 0)
        {
          codErr = (int)odbcex.Errors[0].NativeError;
        }

        RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codErr, odbcex.Message, odbcex.StackTrace);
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

      // An empty input list passes validation and returns null Data with RecordsTotal 0.
      return result;
    }
  }
}
