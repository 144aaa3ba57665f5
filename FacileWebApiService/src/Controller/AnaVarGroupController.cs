/*
 * Serves variant-group records over HTTP. The GET returns one blank record to use as a template.
 * The POST cleans up each submitted record, inserts it and reads it back. Both actions share one
 * exception ladder: RsaException, OdbcException and any other failure become HTTP 500 responses
 * carrying an RsaResponse, while an HttpResponseException is logged and rethrown unchanged. The
 * POST opens one ODBC connection and reuses a single command for every read-back through
 * AnaVarGrDb.Search; inserts go through DbUtils.SqlWrite.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;

using Serilog;

using System;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Allows any origin and any header for the GET, POST, PUT and DELETE verbs.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "GET,POST,PUT,DELETE")]
    public class AnaVarGroupController : RsaApiController
    {
        // GET: api/AnaVarGroup

        [HttpGet]
        public FacileJson<AnaVarGrDb> Blank()
        {
            var res = new FacileJson<AnaVarGrDb>();

            try
            {
                var nuovo = new AnaVarGrDb();

                // The list is created on first use, and RecordsTotal is kept equal to the number
                // of items added.
                if (res.Data == null) res.Data = [];
                res.Data.Add(nuovo);
                res.RecordsTotal += 1;
            }
            catch (RsaException pexc)
            {
                var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, pexc.GetError(), pexc.Message, pexc.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException pexc)
            {
                int code = 0;
                // The native code of the first ODBC error is reported, or 0 when the driver listed
                // no errors.
                if (pexc.Errors.Count > 0) code = pexc.Errors[0].NativeError;
                var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, pexc.Message, pexc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException pexc)
            {
                // Se arriva una HttpResponseException intercettata ha generata a seguito di altro errore senza intercettarla e gestirla.
                // Unchecked programming error
                Log.Error("Generata HttpResponseException non gestita : " + pexc.GetType().FullName + ": " + pexc.Message + "\n" + pexc.StackTrace + "\n\n");
                // This handler must stay above the generic Exception handler, otherwise HTTP
                // errors would be rewrapped as 500; the bare throw keeps the original status and
                // stack trace.
                throw;
            }
            catch (Exception pexc)
            {
                var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, pexc.Message, pexc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return res;
        }

        // POST: api/AnaVarGroup
        public FacileJson<AnaVarGrDb> Post([FromBody] FacileJson<AnaVarGrDb> value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            // The declared count must match the list size, so three items with RecordsTotal 2 are
            // rejected with 400.
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            var res = new FacileJson<AnaVarGrDb>();

            try
            {
                // The using declaration disposes the connection on every exit, including
                // exceptions, so the explicit Close only runs on success.
                using var conn = new OdbcConnection(DbUtils.GetConnectionString(0, false));
                conn.Open();
                var cmd = new OdbcCommand { Connection = conn };

                foreach (var rec in value.Data)
                {
                    object? outParam = null;
                    // A foreach variable cannot be passed by ref, so it is copied here; both names
                    // refer to the same object, so the input record is changed too.
                    var nuovo = rec;

                    // A null code becomes empty, then it is uppercased and trimmed, so " ab1 "
                    // becomes "AB1".
                    nuovo.avg_cod_art_conf = (nuovo.avg_cod_art_conf ?? string.Empty).ToUpper().Trim();
                    nuovo.avg_cod_art_semp = (nuovo.avg_cod_art_semp ?? string.Empty).ToUpper().Trim();

                    // For a single record a blank code is a 400, which the HttpResponseException
                    // handler rethrows; in a batch the record is skipped silently, so the reply
                    // can hold fewer records than the request.
                    if (string.IsNullOrWhiteSpace(nuovo.avg_cod_art_conf))
                    {
                        if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice articolo con varianti vuoto");
                        continue;
                    }

                    if (string.IsNullOrWhiteSpace(nuovo.avg_cod_art_semp))
                    {
                        if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice articolo vuoto");
                        continue;
                    }

                    // The insert goes through AnaVarGrDb.Write and is not given this connection or
                    // command.
                    DbUtils.SqlWrite(AnaVarGrDb.Write, DbMessage.DB_INSERT, ref nuovo, ref outParam);

                    // The row is read back by its two normalized codes; only rows that are found
                    // are added, so RecordsTotal counts returned rows, not inserts.
                    if (AnaVarGrDb.Search(ref cmd, nuovo.avg_cod_art_conf, nuovo.avg_cod_art_semp, ref nuovo))
                    {
                        if (res.Data == null) res.Data = [];
                        res.Data.Add(nuovo);
                        res.RecordsTotal += 1;
                    }
                }

                conn.Close();
            }
            catch (RsaException pexc)
            {
                var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, pexc.GetError(), pexc.Message, pexc.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException pexc)
            {
                int code = 0;
                if (pexc.Errors.Count > 0) code = pexc.Errors[0].NativeError;
                var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, pexc.Message, pexc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException pexc)
            {
                // Se arriva una HttpResponseException intercettata ha generata a seguito di altro errore senza intercettarla e gestirla.
                // Unchecked programming error
                Log.Error("Generata HttpResponseException non gestita : " + pexc.GetType().FullName + ": " + pexc.Message + "\n" + pexc.StackTrace + "\n\n");
                throw;
            }
            catch (Exception pexc)
            {
                var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, pexc.Message, pexc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            // res.Data stays null when every record was skipped or none was found.
            return res;
        }
    }
}
