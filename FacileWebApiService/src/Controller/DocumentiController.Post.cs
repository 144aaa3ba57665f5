/*
 * Three Web API actions that read and write document records through ODBC. RiapriOrdine loads a
 * document of type 7 or 9, writes it back with the DB_APRI message and rereads it. SearchArt fills
 * each incoming row from its parent document and an article lookup, then recalculates it. Post
 * checks, calculates and inserts each document, retrying with the next number on a duplicate key,
 * then rereads it. Each action opens one connection, reuses one OdbcCommand across the helper
 * calls, and maps failures to an HttpResponseException with an RsaResponse body.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Data.Odbc;
using FacileWebApiService.Models;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using System.Net.Http.Headers;

using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
    public partial class DocumentiController : RsaApiController
    {

        /// <summary>
        /// The route supplies the key of the document: year, type and number. Only types 7 and 9
        /// are processed. Any other type raises InvalidTipoDoc, which the catch below turns into a
        /// 500 response.
        /// </summary>
        [HttpPut]
        [Route("api/documenti/riapri_ordine/{anno}/{tipo}/{numdoc}")]
        public FacileJson<FattureDb> RiapriOrdine(int anno, short tipo, int numdoc)
        {
            FacileJson<FattureDb> ret = new FacileJson<FattureDb>();
            try
            {
                switch (tipo)
                {
                    case 7:
                    case 9:
                        using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                        {
                            conn.Open();

                            // The key values are int and short, so String.Format writes them as
                            // plain numbers in the WHERE clause. QueryAdapt then adapts the final
                            // SQL text before it is executed.
                            OdbcCommand comm = new OdbcCommand
                            {
                                Connection = conn,
                                CommandText = DbUtils.QueryAdapt(String.Format("SELECT * FROM admin.fatture2 WHERE fat_anno = {0} AND fat_tipo = {1} AND fat_n_doc = {2} ORDER BY fat_anno, fat_tipo, fat_n_doc",
                                        anno,                                                       // 0
                                        tipo,                                                       // 1
                                        numdoc                                                      // 2
                                    ), 1L, 0L)
                            };

                            bool found = false;
                            FattureDb f = new FattureDb();

                            // If several rows match, each pass resets f and reads into it again,
                            // so f ends up holding the last row in the ORDER BY order.
                            OdbcDataReader orderReader = comm.ExecuteReader();
                            while (orderReader.Read())
                            {
                                found = true;
                                DbUtils.Initialize(ref f);
                                DbUtils.SqlRead(ref orderReader, ref f, FattureDb.GetJoinExcludeFields());
                            }
                            // The reader is closed before comm is passed to Write and Search,
                            // which run their own statements on the same command.
                            orderReader.Close();

                            // A missing document goes through the RsaException catch, so the
                            // client gets 500, not 404.
                            if(!found)
                                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

                            // Write takes the status by reference, so it works on this local copy
                            // rather than directly on f.fat_status.
                            short status = f.fat_status;
                            FattureDb.Write(ref comm, DbMessage.DB_APRI, ref f, ref status);

                            // Rereading gives the response the stored state after the write, not
                            // the values loaded before it.
                            if (!FattureDb.Search(ref comm, f.fat_anno, f.fat_tipo, f.fat_n_doc, ref f))
                                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

                            // Data starts as null and is created on first use. A successful call
                            // returns exactly one record with RecordsTotal 1.
                            if   (ret.Data == null)
                                    ret.Data = new List<FattureDb>();

                            ret.Data.Add(f);
                            ret.RecordsTotal++;

                            conn.Close();
                        }
                        break;

                    default:
                        throw new RsaException(RsaException.InvalidTipoDocMsg, RsaException.InvalidTipoDocErr);
                }
            }
            catch (RsaException exc)
            {
                // Helper failures keep their own error code from GetError, but every one is sent
                // as HTTP 500.
                RsaResponse rsp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exc.GetError(), exc.Message, exc.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsp);
            }
            catch (OdbcException exc)
            {
                // The first ODBC error's native code is used. It stays 0 when the exception
                // carries no error entries.
                int code = 0;
                if (exc.Errors.Count > 0)
                    code = exc.Errors[0].NativeError;

                RsaResponse rsp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, exc.Message, exc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsp);
            }
            catch (HttpResponseException ex)
            {
                // 20220825 - Generata HttpResponseException nel contesto corrente
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                // This catch sits before the generic one, so a 400 or 404 raised inside the try
                // keeps its status when rethrown. Without it, the Exception catch would turn it
                // into a 500.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is reported with error code 0.
                RsaResponse rsp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsp);
            }

            return ret;
        }

        /// <summary>
        /// These checks run outside the try, so a 400 goes straight to the client. The count must
        /// match: three rows with RecordsTotal 2 are rejected.
        /// </summary>
        [HttpPatch]
        [Route("api/documenti/searchart")]
        public FacileJson<FatRowDb> SearchArt([FromBody] FacileJson<FatRowDb> value)
        {

            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            FacileJson<FatRowDb> ret = new FacileJson<FatRowDb>();
            try 
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();

                    OdbcCommand comm = new OdbcCommand
                    {
                        Connection = conn
                    };

                    // Rows are handled in input order. The first failure aborts the whole request,
                    // and no partial list is returned.
                    foreach (var row in value.Data)
                    {
                        FatRowDb newRow = row;

                        FattureDb f = new FattureDb();

                        // The parent document is found from the row's own year, type and number.
                        // If it is missing, the 404 passes through the HttpResponseException catch
                        // unchanged.
                        if (!FattureDb.Search(ref comm, row.rig_anno, row.rig_tipo, row.rig_n_doc, ref f))
                            throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                        ArtAnagDb a = new ArtAnagDb();
                        ArtAnagDb.FullSearch(ref comm, row.rig_art, ref a, out double left, true);

                        // SetupRow fills the row from the document and the article. Recalc and
                        // UltimeVendite then run on that filled row, in this order.
                        FatRowDb.SetupRow(ref comm, f, a, ref newRow);

                        newRow.Recalc(ref comm);

                        FatRowDb.UltimeVendite(ref comm, f, ref newRow);

                        if (ret.Data == null)
                            ret.Data = new List<FatRowDb>();

                        // Data stays null and RecordsTotal stays 0 when the input holds no rows.
                        ret.Data.Add(newRow);
                        ret.RecordsTotal++;

                    }
                    conn.Close();
                }
            }
            catch (RsaException exc)
            {
                RsaResponse rsp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exc.GetError(), exc.Message, exc.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsp);
            }
            catch (OdbcException exc)
            {
                int code = 0;
                if (exc.Errors.Count > 0)
                    code = exc.Errors[0].NativeError;

                RsaResponse rsp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, exc.Message, exc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsp);
            }
            catch (HttpResponseException ex)
            {
                // 20220825 - Generata HttpResponseException nel contesto corrente
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsp);
            }

            return ret;

        }

        // POST api/documenti
        // crea ordine
        [HttpPost]
        public FacileJson<FattureDb> Post([FromBody] FacileJson<FattureDb> value)
        {
            // The same envelope checks as SearchArt apply, again outside the try, so mismatches
            // return 400.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            FacileJson<FattureDb> ret = new FacileJson<FattureDb>();
            // Check fills errs with the reasons for a failure. Only the generic PreSaveCheck error
            // is thrown, and errs is not put into the response.
            List<string> errs = null;
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();

                    OdbcCommand comm = new OdbcCommand
                    {
                        Connection = conn
                    };

                    // No transaction is opened here. Documents written before a later failure stay
                    // in the database even though the request returns 500.
                    foreach (var fattura in value.Data)
                    {
                        short last = 0;

                        FattureDb f = fattura;

                        // The check is run on the incoming element, and its result decides whether
                        // the document is saved.
                        if (!Check(fattura, ref errs))
                            throw new RsaException(
                                RsaException.PreSaveCheckMsg,
                                RsaException.PreSaveCheckErr);

                        // Values are calculated on f before the write, so they are saved with the
                        // record.
                        FattureExtensions.FatCalcola(f, comm);

                        // inserisci UNA riga documento alla volta
                        // poiche' potrebbe scattare la chiave di unicita fat_key_01
                        while (true)
                        {
                            try
                            {
                                DbUtils.SqlWrite(new WriteDel<FattureDb, short>(FattureDb.Write), DbMessage.DB_ADD, ref f, ref last);
                                break;
                            }
                            catch (RsaException iex)
                            {
                                // Only a duplicate-key error is retried, with the next document
                                // number. If numbers 100 and 101 already exist, a document sent as
                                // 100 is stored as 102. Any other RsaException ends the loop and
                                // the request.
                                if (iex.ErrorCode == RsaException.DuplicateErr)
                                    f.fat_n_doc += 1;
                                else
                                    throw;
                            }
                        }

                        // rileggi l'ordine appena scritto con le informazioni appena salvate
                        if (FattureDb.Search(ref comm, f.fat_anno, f.fat_tipo, f.fat_n_doc, ref f, true))
                        {
                            // If the reread fails, the document is left out of ret even though it
                            // was written, so RecordsTotal can be lower than the number sent.
                            if (ret.Data == null)
                                ret.Data = new List<FattureDb>();

                            ret.Data.Add(f);
                            ret.RecordsTotal++;
                        }
            
                    }
                    conn.Close();
                }
            }
            catch (RsaException exc)
            {
                RsaResponse rsp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exc.GetError(), exc.Message, exc.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsp);
            }
            catch (OdbcException exc)
            {
                int code = 0;
                if (exc.Errors.Count > 0)
                    code = exc.Errors[0].NativeError;

                RsaResponse rsp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, code, exc.Message, exc.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsp);
            }
            catch (HttpResponseException ex)
            {
                // 20220825 - Generata HttpResponseException nel contesto corrente
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rsp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsp);
            }
                // On success the response holds each document as reread after saving, including
                // any number that was changed by the duplicate retry.
                return ret;
        }

}
}
