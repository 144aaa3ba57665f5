/*
 * Takes pick records posted as a JSON envelope and inserts them through the shared database
 * helper. There is one action per document type, and the actions differ only in the type code they
 * pass along. Each action first checks the envelope, answering 400 for a null body, a null list, a
 * count mismatch or an empty list. It then writes the first record and returns it in a fresh
 * envelope. Failures during the write become 500 responses carrying an RsaResponse built from the
 * exception, while HTTP exceptions raised by callees are logged and rethrown unchanged.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Web.Http;
using System.Web.Http.Cors;

using FacileWebApiService.Helpers;
using Serilog;

namespace  FacileWebApiService.Controller
{
  /// <summary>
  /// The actions use the inherited CreateHttpResponseException to turn a status plus a message or
  /// RsaResponse into the exception Web API sends back.
  /// </summary>
  public class PickController : RsaApiController
  {
    /// <summary>
    /// The CORS attribute applies only to PostDdt; the other two actions carry just HttpPost.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    [HttpPost]
    public FacileJson<PrelieviInfo> PostDdt([FromBody] FacileJson<PrelieviInfo> value)
    {
      // These checks sit outside the try, so their 400 exceptions never reach the catch blocks
      // below and are not logged.
      if (value == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

      if (value.Data == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

      // RecordsTotal must equal the list length, so two records with RecordsTotal 3 are rejected
      // here. Count 0 with RecordsTotal 0 passes this check and is stopped by the next one.
      if (value.Data.Count != value.RecordsTotal)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
      if (value.Data.Count == 0)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Nessun Prelievo Inviato");

      try
      {
        FacileJson<PrelieviInfo> out_value = new FacileJson<PrelieviInfo>();
        short op = (short)Models.DocTipo.TIPO_DDT;
        // Only Data[0] is written, so in an accepted envelope with Count 3 the second and third
        // records are neither inserted nor returned.
        PrelieviInfo record = value.Data[0];
        // record and op are passed by ref, so whatever SqlWrite leaves in the record is what the
        // response returns.
        DbUtils.SqlWrite<PrelieviInfo, short>(PrelieviInfo.Write, DbMessage.DB_INSERT, ref record, ref op, false);
        // The guard covers a FacileJson whose constructor leaves Data unset.
        if (out_value.Data == null) out_value.Data = new List<PrelieviInfo>();
        out_value.Data.Add(record);
        // RecordsTotal is raised together with Add so the returned envelope keeps the
        // count-equals-length rule the input had to meet.
        out_value.RecordsTotal++;
        return out_value;

      }
      catch (RsaException rsaex)
      {
        // RsaException supplies its own error code and stack trace text through GetError and
        // GetStackTrace.
        RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace(), null, null, null);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }
      catch (OdbcException odbcex)
      {
        int errore = 0;
        // The NativeError of the first ODBC error becomes the code; with an empty Errors
        // collection the code stays 0.
        if (odbcex.Errors.Count > 0) errore = odbcex.Errors[0].NativeError;
        RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, odbcex.Message, odbcex.StackTrace, null, null, null);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }
      catch (HttpResponseException httpex)
      {
        // This clause must stay ahead of the catch on Exception, or an HTTP exception from the
        // write would be rewrapped as a 500. The bare throw keeps its status and stack trace.
        Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        // Any other failure is reported as the generic type with code 0.
        RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }
    }

    [HttpPost]
    public FacileJson<PrelieviInfo> PostFat([FromBody] FacileJson<PrelieviInfo> value)
    {
      if (value == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

      if (value.Data == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

      if (value.Data.Count != value.RecordsTotal)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
      if (value.Data.Count == 0)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Nessun Prelievo Inviato");

      try
      {
        FacileJson<PrelieviInfo> out_value = new FacileJson<PrelieviInfo>();
        // The flow matches PostDdt, but the insert is tagged with TIPO_FAT.
        short op = (short)Models.DocTipo.TIPO_FAT;
        // As in PostDdt, records after the first are ignored.
        PrelieviInfo record = value.Data[0];
        DbUtils.SqlWrite<PrelieviInfo, short>(PrelieviInfo.Write, DbMessage.DB_INSERT, ref record, ref op, false);
        if (out_value.Data == null) out_value.Data = new List<PrelieviInfo>();
        out_value.Data.Add(record);
        out_value.RecordsTotal++;
        return out_value;

      }
      catch (RsaException rsaex)
      {
        RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace(), null, null, null);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }
      catch (OdbcException odbcex)
      {
        int errore = 0;
        // Falls back to code 0 when the exception lists no ODBC errors.
        if (odbcex.Errors.Count > 0) errore = odbcex.Errors[0].NativeError;
        RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, odbcex.Message, odbcex.StackTrace, null, null, null);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }
      catch (HttpResponseException httpex)
      {
        // Rethrown as is so its own status reaches the client.
        Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }
    }

    [HttpPost]
    public FacileJson<PrelieviInfo> PostFpf([FromBody] FacileJson<PrelieviInfo> value)
    {
      if (value == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

      if (value.Data == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

      if (value.Data.Count != value.RecordsTotal)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
      if (value.Data.Count == 0)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Nessun Prelievo Inviato");

      try
      {
        FacileJson<PrelieviInfo> out_value = new FacileJson<PrelieviInfo>();
        // The flow matches PostDdt, but the insert is tagged with TIPO_FPF.
        short op = (short)Models.DocTipo.TIPO_FPF;
        PrelieviInfo record = value.Data[0];
        // The record returned below is the one SqlWrite received by ref.
        DbUtils.SqlWrite<PrelieviInfo, short>(PrelieviInfo.Write, DbMessage.DB_INSERT, ref record, ref op, false);
        if (out_value.Data == null) out_value.Data = new List<PrelieviInfo>();
        out_value.Data.Add(record);
        out_value.RecordsTotal++;
        return out_value;

      }
      catch (RsaException rsaex)
      {
        RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsaex.GetError(), rsaex.Message, rsaex.GetStackTrace(), null, null, null);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }
      catch (OdbcException odbcex)
      {
        int errore = 0;
        // Takes the first native error, or 0 when none is listed.
        if (odbcex.Errors.Count > 0) errore = odbcex.Errors[0].NativeError;
        RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errore, odbcex.Message, odbcex.StackTrace, null, null, null);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }
      catch (HttpResponseException httpex)
      {
        Log.Error("Generata HttpResponseException non gestita : " + httpex.GetType().FullName + ": " + httpex.Message + "\n" + httpex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        // Unexpected failures carry code 0 and the exception's own message.
        RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
      }
    }

  }
}
