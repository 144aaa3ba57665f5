/*
 * Talks to a remote electronic-invoicing API through the Chilkat HTTP client and manages the local
 * folders its files go into. Login posts credentials and stores the session cookies in the invoice
 * folder. UploadInvoice sends cookies from that same folder, so a successful Login has to come
 * first. UploadInvoice reads an XML file, Base64-encodes it, puts the company's two-letter country
 * code in front of its VAT number, posts it, writes the JSON reply beside the other invoice files
 * and returns the file name the server assigned. Each failure is raised as an RsaException
 * carrying the login or upload error code.
 */
using Chilkat;
using FacileWebApiService.Models;
using System;
using System.IO;
using System.Reflection;
using System.Web.Hosting;

namespace FacileWebApiService.Helpers
{
    class DigitheraApi
    {
        /// <summary>
        /// Login appends "/login" to this base and UploadInvoice appends "/sdi/uploadInvoice".
        /// </summary>
        public string url { get; set; } = "https://www.digithera.it/digithera_api";
        private DigitheraApi()
        {
        }

        /// <summary>
        /// Returns the configured outcome folder when one is set. Otherwise it builds a folder next
        /// to the running assembly, named after the company VAT number, and creates it. A
        /// configured path is returned as is and is not created here.
        /// </summary>
        public static string GetLocalPathFattureElettroniche()
        {
            string localPath = DbUtils.GetStartupOptions().EsitiFaePath.Trim();

            if(String.IsNullOrWhiteSpace(localPath))
            {
                // Path Assembly
                localPath = Assembly.GetExecutingAssembly().Location;

                // GetDirectoryName returns null when the location is a root, and in that case the
                // web application's root folder is used instead.
                localPath = Path.GetDirectoryName(localPath);

                if (localPath != null)
                {
                    // Example: an assembly in C:\app\bin with VAT number 01234567890 gives
                    // C:\app\bin/Fatture_Elettroniche_01234567890.
                    localPath += "/Fatture_Elettroniche_" + DbUtils.GetImpoOptions().dit_piva;
                }
                else
                {
                    // Path Root
                    localPath = HostingEnvironment.MapPath("/") + "/Fatture_Elettroniche_" +
                                DbUtils.GetImpoOptions().dit_piva;
                }

                // CreateDirectory does nothing if the folder already exists, so it can run on
                // every call.
                Directory.CreateDirectory(localPath);
            }
            
            return localPath;
        } 
        
        /// <summary>
        /// Follows the same rules as GetLocalPathFattureElettroniche, but uses its own configured
        /// path and the self-billed invoice folder. The derived folder name contains a double
        /// underscore.
        /// </summary>
        public static string GetLocalPathAutofattureElettroniche()
        {
            string localPath = DbUtils.GetStartupOptions().AutofattureFaePath.Trim();

            if (String.IsNullOrWhiteSpace(localPath))
            {
                // Path Assembly
                localPath = Assembly.GetExecutingAssembly().Location;

                localPath = Path.GetDirectoryName(localPath);

                if (localPath != null)
                {
                    localPath += "/Autofatture__Elettroniche_" + DbUtils.GetImpoOptions().dit_piva;
                }
                else
                {
                    // Path Root
                    localPath = HostingEnvironment.MapPath("/") + "/Autofatture__Elettroniche_" +
                                DbUtils.GetImpoOptions().dit_piva;
                }

                Directory.CreateDirectory(localPath);
            }
            
            return localPath;
        } 

        public void Login()
        {
            Http http = new Http();
            http.SetRequestHeader("Accept", "application/json");

            // Cookies received at login are saved in the invoice folder, and UploadInvoice reads
            // them back from there to stay in the same session.
            http.CookieDir = GetLocalPathFattureElettroniche();
            http.SaveCookies = true;

            JsonObject loginData = new JsonObject();
            loginData.AddStringAt(-1, "identifierCode", "user@mail.example");
            loginData.AddStringAt(-1, "password", "<DIGITHERA_PASSWORD>");

            string _url = url + "/login";

            HttpResponse resp = http.PostJson(_url, loginData.Emit());

            // The request objects are released as soon as the call returns. The response is a
            // separate object and is disposed before each later throw or once its body has been
            // parsed.
            loginData.Dispose();
            http.Dispose();

            if (resp == null)
            {
                throw new RsaException(RsaException.DigitheraLoginMsg + " - No Response", RsaException.DigitheraLoginErr);
            }

            if (resp.StatusCode != 200)
            {
                int _code = resp.StatusCode;
                resp.Dispose();
                throw new RsaException(RsaException.DigitheraLoginMsg + $" - Response status code = {_code}", RsaException.DigitheraLoginErr);
            }

            JsonObject retObj = new JsonObject();
            if (!retObj.Load(resp.BodyStr))
            {
                resp.Dispose();
                throw new RsaException(RsaException.DigitheraLoginMsg + " - Impossibile caricare il file json", RsaException.DigitheraLoginErr);
            }

            resp.Dispose();

            string resultCode = retObj.StringOf("resultCode").Trim().ToUpper();
            string resultData = retObj.StringOf("resultData");

            retObj.Dispose();

            // Login succeeds only when resultCode, trimmed and upper-cased, is SUCCESS and
            // resultData is not blank. Apart from this check, the content of resultData is not
            // used.
            if (string.Compare(resultCode, "SUCCESS", StringComparison.CurrentCulture) != 0
                || String.IsNullOrWhiteSpace(resultData))
            {
                throw new RsaException(RsaException.DigitheraLoginMsg + " - Result Code : " + resultCode + "   Result Data : " + resultData , RsaException.DigitheraLoginErr);
            }
        }

        /// <summary>
        /// tipo decides which folder receives the saved reply. fileId names both the uploaded file
        /// (fileId.xml) and the reply saved on disk (fileId.json).
        /// </summary>
        public string UploadInvoice(short tipo, string filePath, string fileId)
        {
            //  Set the desired character encoding for the string content.
            CkString ckStr = new CkString();
            if (!ckStr.loadFile(filePath, "utf-8"))
            {
                // Errore lettura file
                throw new RsaException(RsaException.DigitheraUploadInvoiceMsg + " - Impossibile leggere il file", RsaException.DigitheraUploadInvoiceErr);
            }

            // The file text is replaced in place by its Base64 form, which becomes the request's
            // data field.
            ckStr.base64Encode("utf-8");

            NazioniDb nazione = new NazioniDb();

            // Italian companies get IT directly. For any other company the country is looked up in
            // the database to find its ISO alpha-2 code.
            if (DbUtils.IsItalian(DbUtils.GetImpoOptions().dit_naz))
            {
                nazione.naz_codalpha2 = "IT";
            }
            else
            {
                using (var cn = new System.Data.Odbc.OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();

                    var cmd = new System.Data.Odbc.OdbcCommand() { Connection = cn };

                    if (!NazioniDb.FullSearch(ref cmd, DbUtils.GetImpoOptions().dit_naz, ref nazione))
                    {
                        throw new RsaException(RsaException.DigitheraUploadInvoiceMsg + " - Codice Nazione Ditta non valido!",
                            RsaException.DigitheraUploadInvoiceErr);
                    }
                    
                    cn.Close();
                }
            }

            if (String.IsNullOrWhiteSpace(nazione.naz_codalpha2))
            {
                throw new RsaException(RsaException.DigitheraUploadInvoiceMsg + " - Codice ISO ALPHA 2 Nazione Ditta non valido!",
                    RsaException.DigitheraUploadInvoiceErr);
            }

            // Example: country IT and VAT number 01234567890 give IT01234567890.
            string vatCode = nazione.naz_codalpha2 + DbUtils.GetImpoOptions().dit_piva;

            Http http = new Http();

            // Increase Time Out
            http.ReadTimeout = 180; // 180 seconds ( 3 minutes )

            http.SetRequestHeader("Accept", "application/json");

            http.CookieDir = GetLocalPathFattureElettroniche();
            // Only sends the cookies that Login saved; new cookies from this response are not
            // stored.
            http.SendCookies = true;

            JsonObject postInvoice = new JsonObject();
            postInvoice.AddStringAt(-1, "vatCode",  vatCode);
            postInvoice.AddStringAt(-1, "fileName", fileId + ".xml");
            postInvoice.AddStringAt(-1, "data", ckStr.getString());

            string _url = url + "/sdi/uploadInvoice";

            HttpResponse resp = http.PostJson(_url, postInvoice.Emit());

            postInvoice.Dispose();
            http.Dispose();

            if (resp == null)
            {
                throw new RsaException(RsaException.DigitheraUploadInvoiceMsg + " - Mancata risposta dal server!",RsaException.DigitheraUploadInvoiceErr);
            }

            if (resp.StatusCode != 200)
            {
                int _code = resp.StatusCode;
                resp.Dispose();
                throw new RsaException(RsaException.DigitheraUploadInvoiceMsg + $" - Response status code = {_code}!", RsaException.DigitheraUploadInvoiceErr);
            }

            JsonObject respObj = new JsonObject();
            if (!respObj.Load(resp.BodyStr))
            {
                resp.Dispose();
                throw new RsaException(RsaException.DigitheraUploadInvoiceMsg + " - Impossibile caricare il file json!", RsaException.DigitheraUploadInvoiceErr);
            }

            resp.Dispose();

            // The same string object is reused to hold the reply JSON before it is written to
            // disk.
            ckStr.clear();

            ckStr.append(respObj.Emit());

            // Only FatturaPassiva goes to the invoice folder; every other tipo goes to the
            // self-billed folder.
            string filePathDig = (tipo == (short)TipoFe.FatturaPassiva)
                ? GetLocalPathFattureElettroniche() + "\\" + fileId + ".json" 
                : GetLocalPathAutofattureElettroniche() + "\\" + fileId + ".json";

            // The reply is saved before resultCode is checked, so error replies are kept on disk
            // as well.
            if (!ckStr.saveToFile(filePathDig, "utf-8"))
            {
                respObj.Dispose();
                throw new RsaException(RsaException.DigitheraUploadInvoiceMsg + " - Impossibile salvare il file json!", RsaException.DigitheraUploadInvoiceErr);
            }

            string resultCode = respObj.StringOf("resultCode").Trim().ToUpper();

            if (string.Compare(resultCode, "SUCCESS", StringComparison.CurrentCulture) != 0)
            {
                respObj.Dispose();
                throw new RsaException(RsaException.DigitheraUploadInvoiceMsg + " - Result Code : " + resultCode,
                    RsaException.DigitheraUploadInvoiceErr);
            }

            // The assigned file name is read from inside resultData, and whether invoiceFileName
            // is present is not checked.
            JsonObject resultData = respObj.ObjectOf("resultData");

            if (resultData == null)
            {
                respObj.Dispose();
                throw new RsaException(RsaException.DigitheraUploadInvoiceMsg + " - Errore sul json ricevuto : resultData non trovato!",
                    RsaException.DigitheraUploadInvoiceErr);
            }

            string invoiceFileName = resultData.StringOf("invoiceFileName");

            resultData.Dispose();
            respObj.Dispose();

            return invoiceFileName;
        }

    }
}
