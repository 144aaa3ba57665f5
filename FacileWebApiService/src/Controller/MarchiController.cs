/*
 * Serves brand records for data synchronisation over HTTP. The GET route reads the admin.marchi
 * table, either all of it or only rows changed since a given moment, with limit and offset handed
 * to the query builder. The POST route bulk-inserts a batch of brands and reports a result for
 * each one. A failing insert is recorded against that brand's code and the batch goes on. A
 * failure outside a single insert ends the request with a 500 response carrying an RsaResponse.
 * Each route opens its own ODBC connection for the one request, and the two routes share no state.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller {
    [EnableCors("*", "*", "*")]
    /// <summary>
    /// Brands: the sync routes that the service manager's DataSync pages (F_MARCHI).
    /// </summary>
    public class MarchiController : RsaApiController {

        /// <summary>
        /// The optional route segments fill limit, offset and data from left to right, so a date
        /// can only be sent together with a limit and an offset.
        /// </summary>
        [HttpGet]
        [Route("api/marchi/getforsync")]
        [Route("api/marchi/getforsync/{limit}")]
        [Route("api/marchi/getforsync/{limit}/{offset}")]
        [Route("api/marchi/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<MarchiDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null) {
            try {
                using (OdbcConnection MyConnection = new OdbcConnection(DbUtils.GetConnectionString())) {
                    FacileJson<MarchiDb> Risposta = new FacileJson<MarchiDb>();
                    MyConnection.Open();
                    OdbcCommand SqlCommand = new OdbcCommand();
                    SqlCommand.Connection = MyConnection;
                    // With a date, only brands changed on or after it come back, oldest change
                    // first, which lets an incremental sync resume from its last moment; without
                    // one the whole table is read in code order.
                    if (data != null) {
                        SqlCommand.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.marchi WHERE mar_last_update >= ? ORDER BY mar_last_update", limit, offset);
                        SqlCommand.Parameters.Clear();
                        SqlCommand.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    } else {
                        SqlCommand.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.marchi ORDER BY mar_codice", limit, offset);
                        SqlCommand.Parameters.Clear();
                    }
                    OdbcDataReader Leggi = SqlCommand.ExecuteReader();
                    while (Leggi.Read()) {
                        MarchiDb Obj = new MarchiDb();
                        DbUtils.SqlRead(ref Leggi, ref Obj);
                        // Data stays null when no row matches, so an empty result gives a null
                        // list and RecordsTotal 0, not an empty list.
                        if (Risposta.Data == null) {
                            Risposta.Data = new List<MarchiDb>();
                        }
                        Risposta.Data.Add(Obj);
                        Risposta.RecordsTotal++;
                    }
                    Leggi.Close();
                    MyConnection.Close();
                    return Risposta;
                }
            } catch (RsaException exr) {
                // Every error kind ends as a 500; only an HttpResponseException that was already
                // built is logged and rethrown unchanged.
                RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (OdbcException exd) {
                int err = 0;
                if (exd.Errors.Count > 0) {
                    err = exd.Errors[0].NativeError;
                }
                RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exd.Message, exd.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (HttpResponseException exh) {
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            } catch (Exception ex) {
                RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            }
        }

        [HttpPost]
        [Route("api/marchi/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<MarchiDb> value) {
            // These checks sit outside the try block, so their 400 responses leave directly
            // instead of being logged or turned into a 500 by the handlers below.
            if (value == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            // RecordsTotal must equal the list length; for example, three brands sent with
            // RecordsTotal 2 are rejected before any connection is opened.
            if (value.Data.Count != value.RecordsTotal) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            try {
                using (OdbcConnection MyConnection = new OdbcConnection(DbUtils.GetConnectionString())) {
                    FacileJson<TableSync> Risposta = new FacileJson<TableSync>();
                    MyConnection.Open();
                    OdbcCommand SqlCommand = new OdbcCommand();
                    SqlCommand.Connection = MyConnection;
                    foreach (MarchiDb Rec in value.Data) {
                        // A foreach iteration variable cannot be passed by ref, so the record is
                        // copied into a local for SqlWrite.
                        MarchiDb Obj = Rec;
                        TableSync Sync = new TableSync();
                        Sync.codice = Obj.mar_codice;
                        // An error from one insert is caught here and stored in Sync.ex, so the
                        // loop moves on to the next brand instead of failing the whole batch.
                        try {
                            object retObj = null;
                            DbUtils.SqlWrite(ref SqlCommand, MarchiDb.Write, DbMessage.DB_BULK_INS, ref Obj, ref retObj);
                        } catch (RsaException exr) {
                            Sync.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                        } catch (OdbcException exd) {
                            int err = 0;
                            if (exd.Errors.Count > 0) {
                                err = exd.Errors[0].NativeError;
                            }
                            Sync.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exd.Message, exd.StackTrace);
                        } catch (Exception ex) {
                            Sync.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        } finally {
                            // Because this runs in finally, one TableSync is added for each input
                            // brand, failed or not, so the reply lists results in request order,
                            // each keyed by mar_codice.
                            if (Risposta.Data == null) {
                                Risposta.Data = new List<TableSync>();
                            }
                            Risposta.Data.Add(Sync);
                            Risposta.RecordsTotal++;
                        }
                    }
                    MyConnection.Close();
                    return Risposta;
                }
            } catch (RsaException exr) {
                // Reached only for failures outside a single insert, such as opening the
                // connection, since per-record errors are already caught inside the loop.
                RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (OdbcException exd) {
                int err = 0;
                if (exd.Errors.Count > 0) {
                    err = exd.Errors[0].NativeError;
                }
                RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exd.Message, exd.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (HttpResponseException exh) {
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            } catch (Exception ex) {
                RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            }
        }
    }
}
