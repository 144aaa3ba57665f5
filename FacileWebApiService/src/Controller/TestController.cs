/*
 * Serves a GET that returns a text banner with the assembly version and two DbUtils.GetImpoOptions
 * fields, and a POST that returns a fixed PDF file from disk as a data URI.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Controller
{
  [EnableCors("*", "*", "*")]
  public class TestController : ApiController
  {

    [EnableCors("*", "*", "*")]
    public string Get()
    {
      Version version = Assembly.GetExecutingAssembly().GetName().Version;

      return String.Format("FacileWebApiService\nVer. {0}\n\n {1} - Anno : {2}",
        version, DbUtils.GetImpoOptions().dit_desc, DbUtils.GetImpoOptions().dit_anno);
    }

    [HttpPost]
    public string Pdf([FromBody] Dictionary<string, string> jsonObject)
    {
      string pdfB64 = Convert.ToBase64String(File.ReadAllBytes(@"c:\zebra-zpl.pdf"));
      // The data-URI prefix lets a client open or embed the returned string directly as a PDF.
      return "data:application/pdf;base64," + pdfB64;
    }
  }
}
