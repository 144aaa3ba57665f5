/*
 * Renders a Crystal report from a posted request and returns it as a Base64-encoded file inside a
 * FacileJson list. ReportParams carries the report name, title, orientation and optional lists of
 * selections, typed parameters, sorts and table entries. Post opens the report, sets its
 * connection from DbUtils, then applies orientation, selections, parameters and sorts in that
 * order before running and closing it. It then reads the produced file, encodes it and deletes it.
 * Failures become an RsaResponse thrown as an HTTP 500, except an HttpResponseException, which is
 * logged and rethrown as is.
 */
using System;
using Serilog;
using System.Net;
using System.Net.Http;
using System.Data.Odbc;
using System.Web.Http;
using System.Collections.Generic;
using FacileWebApiService.ViewModel;
using FacileWebApiService.Helpers;
using System.IO;
using Syncfusion.Pdf;
using CrystalDecisions.Shared;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller

{
    /// <summary>
    /// ReportParms class: data model for Parameters End Point
    /// </summary>
    public class ReportParams
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ReportParams"/> class.
        /// </summary>
        public ReportParams()
        {
        }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string name { get; set; } = "";

        /// <summary>
        /// Gets or sets the title.
        /// </summary>
        /// <value>
        /// The title.
        /// </value>
        public string title { get; set; } = "";

        /// <summary>
        /// Gets or sets the select list.
        /// </summary>
        /// <value>
        /// The select list.
        /// </value>
        public List<Selection> selList { get; set; }
        /// <summary>
        /// Gets or sets the par list.
        /// </summary>
        /// <value>
        /// The par list.
        /// </value>
        public List<Parameters> parList { get; set; }

        /// <summary>
        /// Gets or sets the sort list.
        /// </summary>
        /// <value>
        /// The sort list.
        /// </value>
        public List<Sort> sortList { get; set; }

        public List<TableSwitch> tblList { get; set; }

        /// <summary>
        /// Gets or sets the orientation.
        /// </summary>
        /// <value>
        /// The orientation.
        /// </value>
        public string orientation { get; set; } = "portrait";
    }

    /// <seealso cref="FacileWebApiService.Helpers.RsaApiController" />
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class ReportsController : RsaApiController
    {
        /// <summary>
        /// Posts the specified dat.
        /// </summary>
        /// <param name="dat">The dat.</param>
        /// <returns></returns>
        /// <exception cref="System.Web.Http.HttpResponseException"></exception>
        /// <exception cref="FacileWebApiService.Helpers.RsaException"></exception>
        [HttpPost]
        public FacileJson<Reports> Post([FromBody] ReportParams dat)
        {
            // Data may start out null and is created only on success, just before the single
            // record is added.
            FacileJson<Reports> lst = new FacileJson<Reports>();
            try
            {
                Crystal rep = new Crystal();
                // The report is opened before any of the other Cry calls below are made on rep.
                rep.CryOpen(dat.name, dat.title);
                // The connection string, database, user and password all come from DbUtils;
                // GetStartupOptions is called once for the user and again for the password.
                rep.CrySetDnsLessConnInfo(DbUtils.GetConnectionString(), DbUtils.GetDatabase(), DbUtils.GetStartupOptions().User, DbUtils.GetStartupOptions().Password);
                // Orientation is compared in lower case, so "LANDSCAPE" also matches. Any value
                // other than landscape or portrait sets no orientation, and a null orientation
                // throws and ends up in the generic handler.
                if (dat.orientation.ToLower() == "landscape") { rep.CrySetOrientation(PaperOrientation.Landscape); }
                if (dat.orientation.ToLower() == "portrait") { rep.CrySetOrientation(PaperOrientation.Portrait); }
                // Null or empty lists are skipped, and each entry is applied in list order.
                if (null != dat.selList && dat.selList.Count > 0)
                {
                    foreach (Selection sel in dat.selList)
                    {
                        rep.CrySelect(sel.select, sel.subreport);
                    }
                }
                if (null != dat.parList && dat.parList.Count > 0)
                {
                    foreach (Parameters var in dat.parList)
                    {
                        // The type is matched in upper case. NUMBER and LONG go through Convert,
                        // so a pVal of "12.5" becomes 12.5, parsed with the current culture.
                        // STRING, DATE and TIME use direct casts, so pVal must already hold that
                        // runtime type, or an InvalidCastException reaches the generic handler.
                        switch (var.type.ToUpper())
                        {
                            case "STRING":
                                rep.CryStringParam(var.name, var.subreport, (string)var.pVal);
                                break;
                            case "NUMBER":
                                rep.CryDoubleParam(var.name, var.subreport, Convert.ToDouble(var.pVal));
                                break;
                            case "DATE":
                                rep.CryDateParam(var.name, var.subreport, (DateTime)var.pVal);
                                break;
                            case "TIME":
                                rep.CryTimeParam(var.name, var.subreport, (DateTime)var.pVal);
                                break;
                            case "LONG":
                                rep.CryLongParam(var.name, var.subreport, Convert.ToInt64(var.pVal));
                                break;
                            default:
                                // Any other type aborts the whole request with an RsaException
                                // whose message ends with the type in parentheses, for example
                                // "(BOOL)".
                                throw new RsaException((RsaException.ParameterTypeMsg + "(" + var.type + ")"), RsaException.DeletedErr);
                        }
                    }
                }
                if (null != dat.sortList && dat.sortList.Count > 0)
                {
                    foreach (Sort s in dat.sortList)
                    {
                        rep.CrySort(s.name, s.direction);
                    }
                }
                // All settings are applied before the run, and the report is closed before its
                // output file is read.
                rep.CryEsegui();
                rep.CryClose();
                Reports r = new Reports();
                r.rep_name = rep.pdf_file;
                // The path and file name are joined with "/". If the read throws, the delete below
                // is never reached and the file remains.
                r.rep_data = Convert.ToBase64String(File.ReadAllBytes(rep.pdf_path + "/" + rep.pdf_file));
                File.Delete(rep.pdf_path + "/" + rep.pdf_file);
                if (lst.Data == null) { lst.Data = new List<Reports>(); }
                lst.Data.Add(r);
                // RecordsTotal is incremented once, for the single report added.
                lst.RecordsTotal++;
                return lst;
            }
            catch (RsaException h)
            {
                // The RsaException keeps its own error code and stack trace in the response.
                RsaResponse e = new(ExceptionsType.RSA_EXCEPTION, h.GetError(), h.Message, h.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (OdbcException o)
            {
                // The error code stays 0 when the ODBC error collection is empty; otherwise it
                // holds the native code of the first error.
                int errCode = 0;
                if (o.Errors.Count > 0)
                {
                    errCode = o.Errors[0].NativeError;
                }
                RsaResponse e = new(ExceptionsType.ODBC_EXCEPTION, errCode, o.Message, o.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, e);
            }
            catch (HttpResponseException x)
            {
                // This handler must come before the generic Exception handler, or an existing HTTP
                // response would be wrapped again as a generic 500.
                Log.Error("Generata HttpResponseException non gestita : " + x.GetType().FullName + ": " + x.Message + "\n" + x.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is reported with code 0 and its own message and stack trace.
                RsaResponse f = new(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, f);
            }
        }
    }
}
