/*
 * Exposes the activity codes in admin.attivita over HTTP: a blank template, a filtered and paged
 * list, a lookup by code, a sync feed, sync and normal inserts, full and partial updates, and
 * deletion. The list and sync reads build SQL text, run it on a fresh ODBC connection and map each
 * row into an AttivitaDb through DbUtils.SqlRead. Lookups go through AttivitaDb.Search, and writes
 * go through DbUtils.SqlWrite with AttivitaDb.Write and a DbMessage operation code. Results travel
 * in a FacileJson envelope whose RecordsTotal is raised once per item added. Inside each try,
 * RsaException, OdbcException and other exceptions become a 500 carrying an RsaResponse, except
 * for Delete's 403 case, while HttpResponseExceptions are logged through Serilog and rethrown
 * unchanged.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri.Codifiche;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller.Rentri.Codifiche
{
  /// <summary>
  /// gestisce le codifiche delle attività
  /// </summary>
  [EnableCors("*", "*", "*")]
  public class AttivitaController : RsaApiController
  {
    /// <summary>
    /// il modello blank
    /// </summary>
    /// <returns></returns>
    [HttpGet]
    [Route("api/codifiche/attivita/blank")]
    public FacileJson<AttivitaDb> Blank()
    {
      // Builds the envelope around one default-constructed AttivitaDb and never touches the
      // database, so the response always holds exactly one new record with whatever defaults
      // AttivitaDb gives it.
      try
      {
        FacileJson<AttivitaDb> rsp = new FacileJson<AttivitaDb>();

        AttivitaDb dato = new AttivitaDb();

        // Data may still be null in a fresh envelope, so the list is created on first use; the
        // same guard comes before every Add in this controller.
        if (rsp.Data == null)
          rsp.Data = new List<AttivitaDb>();
        rsp.Data.Add(dato);
        rsp.RecordsTotal++;

        return rsp;
      }
      catch (RsaException ex)
      {
        // GetError and GetStackTrace let the RsaException's own error code and trace go into the
        // 500 response.
        RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
      catch (OdbcException ex)
      {
        // The ODBC native error code is taken from the first entry of the error collection; if the
        // collection is empty the response carries 0 instead.
        int error = 0;
        if (ex.Errors.Count > 0)
          error = ex.Errors[0].NativeError;
        RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
      catch (HttpResponseException ex)
      {
        // A catch clause never catches what a sibling clause throws, so the 500s raised above
        // leave the method directly; this clause only sees HttpResponseExceptions thrown inside
        // the try, and rethrowing them keeps their status code.
        Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        // Any other exception becomes a 500 of type GENERIC_EXCEPTION with error code 0.
        RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
    }

    /// <summary>
    /// ottiene la lista delle codifiche delle attività
    /// </summary>
    /// <param name="top">parametri di paginazione n. record</param>
    /// <param name="skip">parametri di paginazione offset</param>
    /// <param name="orderby">sort</param>
    /// <param name="search">Filtro di ricerca</param>
    /// <param name="filter">Filtro avanzato</param>
    /// <param name="inlinecount">indica se contare il numero di righe della ricerca</param>
    /// <returns></returns>
    [Route("api/codifiche/attivita/get")]
    public FacileJson<AttivitaDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
    {
      try
      {
        // The filter text is later inserted verbatim into both WHERE clauses, so it is first
        // checked by SqlDangerCheck; a hit raises an RsaException, which the handler below turns
        // into a 500 rather than a 400.
        if (filter.SqlDangerCheck())
          throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
        // The connection is opened once and shared by the optional count query and the data query,
        // and the using block disposes of it on any exit.
        using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
        {
          FacileJson<AttivitaDb> rsp = new FacileJson<AttivitaDb>();
          conn.Open();
          OdbcCommand cmd = new OdbcCommand();
          cmd.Connection = conn;

          // The search term is upper-cased to match the UPPER() applied to rat_name and rat_code,
          // then passed through SqlQuote before it is spliced into both LIKE comparisons; a blank
          // term leaves strSearch empty and adds no condition.
          string strSearch = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(true, true);

          string sql;

          long inlineCount = 0;
          // With inlinecount set, a separate COUNT(*) runs with the same WHERE as the data query
          // but with no ORDER BY, top or skip; the two WHERE builders must stay identical, or the
          // total will not match the listed rows.
          if (inlinecount)
          {
            // The fixed rat_id <> '' condition gives every query a WHERE, so the optional filter
            // and search can always be appended with AND.
            sql = "SELECT COUNT(*) FROM admin.attivita";
            if (string.IsNullOrWhiteSpace(filter))
              sql += " WHERE rat_id <> ''";
            else
              sql += " WHERE rat_id <> '' AND (" + filter + ")";
            if (!string.IsNullOrWhiteSpace(strSearch))
              sql += " AND (UPPER(rat_name) LIKE " + strSearch + " OR UPPER(rat_code) LIKE " + strSearch + ")";
            cmd.CommandText = DbUtils.QueryAdapt(sql);
            inlineCount = Convert.ToInt64(cmd.ExecuteScalar());
          }

          sql = "SELECT * FROM admin.attivita";
          if (string.IsNullOrWhiteSpace(filter))
            sql += " WHERE rat_id <> ''";
          else
            sql += " WHERE rat_id <> '' AND (" + filter + ")";
          if (!string.IsNullOrWhiteSpace(strSearch))
            sql += " AND (UPPER(rat_name) LIKE " + strSearch + " OR UPPER(rat_code) LIKE " + strSearch + ")";
          // Without orderby the rows sort by rat_id. A non-empty orderby must pass IsOrderByList
          // before it is appended, or a 400 is thrown; when inlinecount is set, the count query
          // has already run by then.
          if (string.IsNullOrWhiteSpace(orderby))
            sql += " ORDER BY rat_id";
          else if (!orderby.IsOrderByList())
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
          else
            sql += " ORDER BY " + orderby;
          // top and skip are handed to QueryAdapt only for this statement, together with its ORDER
          // BY.
          cmd.CommandText = DbUtils.QueryAdapt(sql, top, skip);

          OdbcDataReader dr = cmd.ExecuteReader();
          // Each row is read into a new AttivitaDb by SqlRead and added, and RecordsTotal is
          // raised once per row on this page.
          while (dr.Read())
          {
            AttivitaDb dato = new AttivitaDb();
            DbUtils.SqlRead(ref dr, ref dato);
            if (rsp.Data == null)
              rsp.Data = new List<AttivitaDb>();
            rsp.Data.Add(dato);
            rsp.RecordsTotal++;
          }
          dr.Close();
          conn.Close();

          // With inlinecount the per-page count is replaced by the full count: for example, top=10
          // over 57 matching rows returns 10 items with RecordsTotal 57.
          if (inlinecount)
            rsp.RecordsTotal = inlineCount;

          return rsp;
        }
      }
      catch (RsaException ex)
      {
        RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
      catch (OdbcException ex)
      {
        int error = 0;
        if (ex.Errors.Count > 0)
          error = ex.Errors[0].NativeError;
        RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
      catch (HttpResponseException ex)
      {
        // Reached, for example, by the 400 for an invalid orderby; it is logged and rethrown so
        // the client still gets 400. This clause must come before catch (Exception), or that 400
        // would be wrapped again as a 500.
        Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
    }

    /// <summary>
    /// ottiene la codifica dell'attività specificata
    /// </summary>
    /// <param name="codice">il codice dell'attività</param>
    /// <returns></returns>
    [HttpGet]
    [Route("api/codifiche/attivita/get/{codice}")]
    public FacileJson<AttivitaDb> Get(string codice)
    {
      try
      {
        FacileJson<AttivitaDb> rsp = new FacileJson<AttivitaDb>();

        AttivitaDb dato = new AttivitaDb();
        OdbcCommand cmd = null;
        // Search receives a null command here. When nothing matches codice, the envelope is
        // returned with no item and RecordsTotal not raised, not as a 404 as in Patch and Delete.
        if (AttivitaDb.Search(ref cmd, codice, ref dato))
        {
          if (rsp.Data == null)
            rsp.Data = new List<AttivitaDb>();
          rsp.Data.Add(dato);
          rsp.RecordsTotal++;
        }
        return rsp;
      }
      catch (RsaException ex)
      {
        RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
      catch (OdbcException ex)
      {
        int error = 0;
        if (ex.Errors.Count > 0)
          error = ex.Errors[0].NativeError;
        RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
      catch (HttpResponseException ex)
      {
        Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
    }

    /// <summary>
    /// permette di ottenere le codifiche variate dalla data
    /// </summary>
    /// <param name="limit">i parametri di paginazione il numero di righe</param>
    /// <param name="offset">i parametri di paginazione l'offset</param>
    /// <param name="data">la data a partire dalla quale restituire i dati, se non specificata restituisce tutti i dati</param>
    /// <returns></returns>
    [Route("api/codifiche/attivita/getforsync")]
    [Route("api/codifiche/attivita/getforsync/{limit}")]
    [Route("api/codifiche/attivita/getforsync/{limit}/{offset}")]
    [Route("api/codifiche/attivita/getforsync/{limit}/{offset}/{data}")]
    [HttpGet]
    public FacileJson<AttivitaDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
    {
      try
      {
        // The four routes accept limit, offset and data as successive path segments, each left at
        // its default when its segment is absent.
        using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
        {
          FacileJson<AttivitaDb> rsp = new FacileJson<AttivitaDb>();
          conn.Open();
          OdbcCommand cmd = new OdbcCommand();
          cmd.Connection = conn;

          // With a date, only rows whose rat_last_update is at or after it are returned, ordered
          // by that timestamp; the date is bound as an ODBC DateTime parameter to the ?
          // placeholder rather than spliced into the SQL.
          if (data != null)
          {
            cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.attivita WHERE rat_last_update >= ? ORDER BY rat_last_update", limit, offset);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
          }
          else
          {
            // Without a date every row is returned, ordered by rat_id, with limit and offset still
            // passed to QueryAdapt.
            cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.attivita ORDER BY rat_id", limit, offset);
            cmd.Parameters.Clear();
          }

          OdbcDataReader dr = cmd.ExecuteReader();
          // Unlike GetList, no total is queried here, so RecordsTotal counts only the rows in this
          // response.
          while (dr.Read())
          {
            AttivitaDb dato = new AttivitaDb();
            DbUtils.SqlRead(ref dr, ref dato);
            if (rsp.Data == null)
              rsp.Data = new List<AttivitaDb>();
            rsp.Data.Add(dato);
            rsp.RecordsTotal++;
          }
          dr.Close();
          conn.Close();

          return rsp;
        }
      }
      catch (RsaException ex)
      {
        RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
      catch (OdbcException ex)
      {
        int error = 0;
        if (ex.Errors.Count > 0)
          error = ex.Errors[0].NativeError;
        RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
      catch (HttpResponseException ex)
      {
        Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
    }

    /// <summary>
    /// inserisce le codifiche delle attività, questo metodo è utilizzato solamente per la sincronizzazione
    /// in quanto mantiene l'id della codifica da sincronizzare
    /// </summary>
    /// <param name="value">i dati da sincronizzare</param>
    /// <returns></returns>
    [Route("api/codifiche/attivita/postfromsync")]
    [HttpPost]
    public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<AttivitaDb> value)
    {
      // These checks run before the try, so their 400s bypass the Serilog logging in the handlers
      // below. RecordsTotal must equal the number of items sent: for example, 3 items with
      // RecordsTotal 2 are rejected.
      if (value == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
      if (value.Data == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
      if (value.Data.Count != value.RecordsTotal)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

      try
      {
        using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
        {
          conn.Open();
          OdbcCommand cmd = new OdbcCommand();
          cmd.Connection = conn;

          FacileJson<TableSync> rsp = new FacileJson<TableSync>();
          // Every record is written with DB_BULK_INS on the one shared command and connection. An
          // error on one record is stored in its TableSync.ex instead of ending the loop, so later
          // records are still attempted.
          foreach (AttivitaDb data in value.Data)
          {
            AttivitaDb dato = data;
#pragma warning disable CA2000 // Dispose objects before losing scope
            TableSync ret = new TableSync();
#pragma warning restore CA2000 // Dispose objects before losing scope
            // codalpha carries the incoming rat_id so the caller can match each result to the
            // record it sent.
            ret.codalpha = dato.rat_id;
            try
            {
              object id = null;
              DbUtils.SqlWrite(ref cmd, AttivitaDb.Write, DbMessage.DB_BULK_INS, ref dato, ref id);
            }
            catch (RsaException ex)
            {
              ret.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
            }
            catch (OdbcException ex)
            {
              int error = 0;
              if (ex.Errors.Count > 0)
                error = ex.Errors[0].NativeError;
              ret.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message, ex.StackTrace);
            }
            catch (Exception ex)
            {
              ret.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
            }
            finally
            {
              // The finally block adds a TableSync for every input record, failed or not, so the
              // response has one entry per item in input order; for example, 3 records where the
              // second fails give 3 entries, and only the second has ex set.
              if (rsp.Data == null)
                rsp.Data = new List<TableSync>();
              rsp.Data.Add(ret);
              rsp.RecordsTotal++;
            }
          }
          conn.Close();
          return rsp;
        }

      }
      catch (RsaException ex)
      {
        // Only errors outside the per-record handling reach these outer handlers, such as a
        // failure to open the connection.
        RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
      catch (OdbcException ex)
      {
        int error = 0;
        if (ex.Errors.Count > 0)
          error = ex.Errors[0].NativeError;
        RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
      catch (HttpResponseException ex)
      {
        Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
    }

    /// <summary>
    /// la post aggiunge una nuova riga di codifica delle attività
    /// </summary>
    /// <param name="value">i dati da inserire</param>
    /// <returns></returns>
    [Route("api/codifiche/attivita/post")]
    [HttpPost]
    public FacileJson<AttivitaDb> Post([FromBody] FacileJson<AttivitaDb> value)
    {
      // The same three input checks as PostFromSync run before the try, so an empty or
      // inconsistent request never opens a connection.
      if (value == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
      if (value.Data == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
      if (value.Data.Count != value.RecordsTotal)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

      try
      {
        using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
        {
          conn.Open();
          OdbcCommand cmd = new OdbcCommand();
          cmd.Connection = conn;

          FacileJson<AttivitaDb> rsp = new FacileJson<AttivitaDb>();
          foreach (AttivitaDb data in value.Data)
          {
            object id = null;

            AttivitaDb dato = data;
            // Code and name are trimmed, with null treated as empty, and the trimmed values are
            // what get written and returned.
            dato.rat_code = (dato.rat_code ?? string.Empty).Trim();
            dato.rat_name = (dato.rat_name ?? string.Empty).Trim();
            // A blank code or name fails a single-record request with 400, but in a batch the
            // record is skipped without any error: for example, 3 records with one blank name
            // insert 2 and return 2.
            if (string.IsNullOrWhiteSpace(dato.rat_code))
            {
              if (value.Data.Count == 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
              else
                continue;
            }
            if (string.IsNullOrWhiteSpace(dato.rat_name))
            {
              if (value.Data.Count == 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
              else
                continue;
            }

            // Each accepted record is inserted with DB_INSERT on the shared command; id goes in as
            // null and is not read afterwards.
            DbUtils.SqlWrite(ref cmd, AttivitaDb.Write, DbMessage.DB_INSERT, ref dato, ref id);

            if (rsp.Data == null)
              rsp.Data = new List<AttivitaDb>();
            // The object added is the one passed by ref to SqlWrite, so the client sees the record
            // as SqlWrite leaves it.
            rsp.Data.Add(dato);
            rsp.RecordsTotal++;
          }

          conn.Close();

          return rsp;
        }
      }
      catch (RsaException ex)
      {
        RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
      catch (OdbcException ex)
      {
        int error = 0;
        if (ex.Errors.Count > 0)
          error = ex.Errors[0].NativeError;
        RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
      catch (HttpResponseException ex)
      {
        Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
    }

    /// <summary>
    /// la put modifica la riga della codifica dell'attività, non applicabile se la riga non esiste
    /// </summary>
    /// <param name="id"></param>
    /// <param name="value"></param>
    /// <returns></returns>
    [Route("api/codifiche/attivita/put/{id}")]
    [HttpPut]
    public FacileJson<AttivitaDb> Put(string id, [FromBody] FacileJson<AttivitaDb> value)
    {
      if (value == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
      if (value.Data == null)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
      if (value.Data.Count != value.RecordsTotal)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
      // Put takes exactly one record, after the same count consistency check used by Post.
      if (value.Data.Count != 1)
        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

      try
      {
        FacileJson<AttivitaDb> rsp = new FacileJson<AttivitaDb>();
        AttivitaDb dato = value.Data[0];

        // The route id must equal the body's rat_id exactly, before any trimming, or the request
        // fails with 400.
        if (dato.rat_id != id)
          throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
        dato.rat_code = (dato.rat_code ?? string.Empty).Trim();
        dato.rat_name = (dato.rat_name ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(dato.rat_code))
          throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
        if (string.IsNullOrWhiteSpace(dato.rat_name))
          throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

        object idd = null;
        // This SqlWrite overload takes no command, because Put opens no connection of its own.
        DbUtils.SqlWrite(AttivitaDb.Write, DbMessage.DB_UPDATE, ref dato, ref idd);

        if (rsp.Data == null)
          rsp.Data = new List<AttivitaDb>();
        rsp.Data.Add(dato);
        rsp.RecordsTotal++;

        return rsp;
      }
      catch (RsaException ex)
      {
        RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
      catch (OdbcException ex)
      {
        int error = 0;
        if (ex.Errors.Count > 0)
          error = ex.Errors[0].NativeError;
        RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
      catch (HttpResponseException ex)
      {
        Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }

    }

    /// <summary>
    /// modifica dei campi di una codifica esistente
    /// </summary>
    /// <param name="id">l'id/codice della codifica</param>
    /// <param name="value">il json con i campi da modificare</param>
    /// <returns></returns>
    [Route("api/codifiche/attivita/patch/{id}")]
    [HttpPatch]
    public FacileJson<AttivitaDb> Patch(string id, [FromBody] GenericJson value)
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
        using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
        {
          conn.Open();
          OdbcCommand cmd = new OdbcCommand();
          cmd.Connection = conn;

          FacileJson<AttivitaDb> rsp = new FacileJson<AttivitaDb>();

          AttivitaDb aDb = new AttivitaDb();
          // The stored row is loaded first, and an unknown id gives 404. MapField then applies the
          // generic JSON item onto the loaded record, so the update starts from the stored values
          // rather than from an empty record.
          if (!AttivitaDb.Search(ref cmd, id, ref aDb))
            throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
          DbUtils.MapField(ref aDb, value.Data[0]);

          // The id check runs after the merge, so a body that changes rat_id to anything other
          // than the route id is rejected with 400.
          if (aDb.rat_id != id)
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
          // Trimming and the non-empty checks apply to the merged record, so they also cover a
          // stored code or name that the body did not send.
          aDb.rat_code = (aDb.rat_code ?? string.Empty).Trim();
          aDb.rat_name = (aDb.rat_name ?? string.Empty).Trim();
          if (string.IsNullOrWhiteSpace(aDb.rat_code))
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice vuoto");
          if (string.IsNullOrWhiteSpace(aDb.rat_name))
            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

          object idd = null;
          // The update reuses the command that did the lookup, on the same open connection.
          DbUtils.SqlWrite(ref cmd, AttivitaDb.Write, DbMessage.DB_UPDATE, ref aDb, ref idd);

          if (rsp.Data == null)
            rsp.Data = new List<AttivitaDb>();
          rsp.Data.Add(aDb);
          rsp.RecordsTotal++;

          conn.Close();
          return rsp;
        }
      }
      catch (RsaException ex)
      {
        RsaResponse ret = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
      catch (OdbcException ex)
      {
        int error = 0;
        if (ex.Errors.Count > 0)
          error = ex.Errors[0].NativeError;
        RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
      catch (HttpResponseException ex)
      {
        Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
    }

    /// <summary>
    /// la delete rimuove la riga della codifica dell'attività, non applicabile se la riga non esiste o è già stata utilizzata
    /// </summary>
    /// <param name="id">l'id della codifica da eliminare</param>
    /// <returns></returns>
    [Route("api/codifiche/attivita/delete/{id}")]
    [HttpDelete]
    public void Delete(string id)
    {
      try
      {
        using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
        {
          conn.Open();
          OdbcCommand cmd = new OdbcCommand();
          cmd.Connection = conn;

          AttivitaDb dato = new AttivitaDb();
          // The row is looked up first so that an unknown id gives 404 before any delete is tried;
          // SqlWrite then receives the loaded record, not just the id, with DB_DELETE.
          if (!AttivitaDb.Search(ref cmd, id, ref dato))
            throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

          object idd = null;
          DbUtils.SqlWrite(ref cmd, AttivitaDb.Write, DbMessage.DB_DELETE, ref dato, ref idd);
        }
      }
      catch (RsaException ex)
      {
        // An RsaException whose ErrorCode equals CancelErr is reported as 403 Forbidden; any other
        // RsaException stays a 500, and both carry the same RsaResponse detail.
        if (ex.ErrorCode == RsaException.CancelErr)
        {
          RsaResponse rspe = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
          throw CreateHttpResponseException(HttpStatusCode.Forbidden, rspe);
        }
        else
        {
          RsaResponse rspe = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
          throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rspe);
        }
      }
      catch (OdbcException ex)
      {
        int error = 0;
        if (ex.Errors.Count > 0)
          error = ex.Errors[0].NativeError;
        RsaResponse ret = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
      catch (HttpResponseException ex)
      {
        // The 404 from the lookup arrives here and is logged and rethrown, so it keeps its status.
        Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
        throw;
      }
      catch (Exception ex)
      {
        RsaResponse ret = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
        throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ret);
      }
    }
  }
}
