/*
 * Exports one invoice's transmission data in response to a PUT, using a caller-supplied record as
 * the starting point. The request is checked for a body holding exactly one record, then an ODBC
 * connection is opened and the invoice is located by year, type and number. The record and the
 * found invoice go to the export routine, and the invoice's electronic number and hub send date
 * are copied onto the record. Errors from the lookup, from ODBC or of any other kind become 500
 * responses carrying an RsaResponse. HttpResponseExceptions are logged and rethrown.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;

using System;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
    public partial class DocumentiController : RsaApiController
    {
        /// <summary>
        /// Takes exactly one caller-supplied transmission record, fills it from the invoice found
        /// by year, type and number, and returns it wrapped in a new response.
        /// </summary>
        [HttpPut, Route("api/documenti/exporttoxml/{anno}/{tipo}/{numdoc}")]
        public FacileJson<XmlDatiTras> ExportToXml(int anno, Int16 tipo, int numdoc, [FromBody] FacileJson<XmlDatiTras> value)
        {
            FacileJson<XmlDatiTras> ret = new FacileJson<XmlDatiTras>();

            if (value == null)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Null input value");

            // These checks run before the try block, so their BadRequest responses are not logged
            // by the handlers below.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(System.Net.HttpStatusCode.BadRequest, "Record count not valid");

            try
            {
                // The using block disposes the connection if any step below throws, so the later
                // Close is reached only on success.
                using (System.Data.Odbc.OdbcConnection conn = new System.Data.Odbc.OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();
                    
                    System.Data.Odbc.OdbcCommand cmd = new System.Data.Odbc.OdbcCommand();

                    cmd.Connection = conn;

                    // filtro starts empty and is filled by Search through its ref parameter. The
                    // export call then reads it.
                    FattureDb filtro = new FattureDb();

                    // When no invoice matches, the RsaException is turned into a 500 response
                    // carrying the not-found code, not a 404.
                    if (!FattureDb.Search(ref cmd, anno, tipo, numdoc, ref filtro, false, false))
                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);


                    XmlDatiTras peXml = value.Data[0];

                    bool bb = FattureDb.ExportToXml(ref cmd, ref peXml, ref filtro);

                    // These two fields are set after the export call, so they always come from the
                    // invoice record.
                    peXml.xml_num_fe = filtro.fat_num_fe;
                    peXml.xml_data_invio = filtro.fat_invio_hub_pa;

                    if (ret.Data == null)
                        ret.Data = new System.Collections.Generic.List<XmlDatiTras>();

                    ret.Data.Add(peXml);

                    // Only one record is ever added, so the total comes back as 1.
                    ret.RecordsTotal++;

                    conn.Close();
                }
            }
            catch (RsaException rsaEx)
            {
                RsaResponse rer = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                                        rsaEx.GetError(),
                                                        rsaEx.Message,
                                                        rsaEx.GetStackTrace());

                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rer);
            }
            catch (System.Data.Odbc.OdbcException odbcEx)
            {
                // If the ODBC exception carries no error entries, the response reports native code
                // 0.
                int nativeErrorCode = 0;

                if (odbcEx.Errors.Count > 0)
                    nativeErrorCode = odbcEx.Errors[0].NativeError;

                RsaResponse rer = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                                        nativeErrorCode,
                                                        odbcEx.Message,
                                                        odbcEx.StackTrace);

                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rer);
            }
            catch (HttpResponseException hrEx)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hrEx.GetType().FullName + ": " + hrEx.Message + "\n" + hrEx.StackTrace + "\n\n");

                throw;
            }
            catch (Exception ex)
            {
                RsaResponse rer = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                                        0,
                                                        ex.Message,
                                                        ex.StackTrace);

                throw CreateHttpResponseException(System.Net.HttpStatusCode.InternalServerError, rer);
            }

            return ret;
        }

    }
}
