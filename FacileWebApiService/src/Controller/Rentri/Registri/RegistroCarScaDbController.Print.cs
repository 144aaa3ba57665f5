/*
 * Builds a PDF print of one load/unload register over a date range and returns it base64-encoded
 * as the only entry of a FacileJson<Reports>. It first calls the remote authorizations endpoint
 * for the configured operator and site. That request is authenticated with a JWS signed by the
 * configured client certificate, plus a second JWS that binds the SHA-256 digest of the empty
 * request body. The remote JSON supplies the recovery ("R…") and disposal ("D…") activity codes.
 * Two ODBC connections then serve the main record reader and the per-record child lists. The cover
 * page is filled first, then each record is drawn into one of two slots per page.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Hosting;
using Chilkat;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri.Anagrafiche;
using FacileWebApiService.Models.Rentri.Registri;
using FacileWebApiService.ViewModel;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Parsing;

namespace FacileWebApiService.Controller.Rentri.Registri
{
    public partial class RegistroCarScaDbController : RsaApiController
    {
        /// <summary>
        /// Stampa del Registro di Carico Scarico
        /// </summary>
        /// <returns>Registroro di Carico Scarico</returns>
        /// <param name="registro">registro di carico scarico (obbligatorio)</param>
        /// <param name="start">data di inizio (default: inizio anno corrente)</param>
        /// <param name="stop">data di fine (default: data odierna)</param>
        /// <param name="status">status (0 = tutti, 1 = inviati, 2 = da inviare, default = 0)</param>
        public async Task<FacileJson<Reports>> Print(string registro, DateTime? start = null, DateTime? stop = null, int status = 0)
        {
            // Runs before any input check, remote call or database access, so whatever it verifies
            // is settled before the register code is even looked at.
            DbUtils.RentriSetupCheck(Request);
            // The register code is the only required argument. Null, empty or whitespace-only
            // values are rejected here, while start, stop and status all have defaults handled
            // further down.
            if (string.IsNullOrWhiteSpace(registro))
            {
                // Thrown before the try block, so this 400 response does not pass through the
                // catch handlers below that rewrap errors as 500.
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            // The catch blocks below split errors two ways. RsaException, OdbcException and any
            // unlisted exception become 500 responses carrying an RsaResponse.
            // CryptographicException, HttpException and HttpResponseException are rethrown
            // unchanged, and the last one is logged first.
            try
            {
                //
                // Inserimento informazioni di autenticazione nella richiesta http
                //
                var cert = new X509Certificate2( 
                              DbUtils.GetStartupOptions().RentriCertPath,  
                              DbUtils.GetStartupOptions().RentriCertPassword,
                              X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
                // The certificate loaded just above comes from the configured path and password.
                // MachineKeySet | EphemeralKeySet keeps its private key in memory instead of
                // persisting it to a key store. That certificate supplies the signing key, the x5c
                // header value and, through its key type, the JWS algorithm chosen here.
                string algo;
                // The key algorithm's friendly name is compared exactly and case-sensitively.
                // "RSA" leads to RS256 with an RsaSecurityKey, and "ECC" leads to ES256 with an
                // ECDsaSecurityKey in the descriptor below.
                if (cert.PublicKey.Oid.FriendlyName == "RSA")
                {
                    // RS256 is also the value the SigningCredentials ternary below tests for. Any
                    // other algo value falls into the ECDsa branch, so the two strings set here
                    // must stay in step with that test.
                    algo = "RS256";
                }
                else if (cert.PublicKey.Oid.FriendlyName == "ECC")
                {
                    // ES256 selects the ECDsaSecurityKey branch, built from the certificate's
                    // ECDsa private key.
                    algo = "ES256";
                }
                else
                {
                    // Any other key type stops the request before any network or database work.
                    // The exception is none of the specially handled types, so the generic catch
                    // turns it into a 500 with GENERIC_EXCEPTION.
                    throw new InvalidOperationException("Unsupported key algorithm");
                }

                //    GET /anagrafiche/v1.0/operatore/IscrizioneOperatoreTrasportatoretest/siti/IscrizioneSitoPubblicotest/autorizzazioni
                string url = DbUtils.GetStartupOptions().RentriUrl + "/anagrafiche/v1.0/operatore/" +
                                                                     DbUtils.GetStartupOptions().RentriNumIscizione +
                                                                     "/siti/" +
                                                                     DbUtils.GetStartupOptions().RentriNumIscizioneSito +
                                                                     "/autorizzazioni";
                // 
                // Creazione di un Jti con valore casuale di 36 caratteri usato per indentificare univocamente il token Jws
                // Questo Jti potrebbe essere usato da RENTRI per impedire l'utilizzo multiplo dello stesso token da parte di un client malevolo
                //
                var uuid = Guid.NewGuid();
                // The descriptor built below is reused for the integrity token, so the bearer
                // token and the Agid-JWT-Signature token carry this same jti value.
                // Guid.ToString() with no format gives the hyphenated 36-character form.
                var jti = uuid.ToString();
                // This content object is never sent, because the request below is a GET. It exists
                // only so its bytes can be hashed for the Digest value and its content type copied
                // into the signed_headers claim. StringContent with UTF-8 reports
                // "application/json; charset=utf-8".
                var content = new StringContent("", Encoding.UTF8, "application/json");
                //
                // Creazione del token Jws con le informazioni minime di autenticazione, autorizzazione e integrito' richiesta
                //
                var jwth = new Microsoft.IdentityModel.JsonWebTokens.JsonWebTokenHandler();
                // The x5c header holds one base64 string: the certificate exported with
                // X509ContentType.Cert, i.e. the DER public certificate without its private key.
                // Audience and issuer come from startup options. Claims starts with only jti, and
                // that same dictionary is extended below for the second token.
                var descriptor = new Microsoft.IdentityModel.Tokens.SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = new Dictionary<string, object>
                        {
                            { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } }
                        },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object>
                        {
                            { "jti", jti }
                        },
                    SigningCredentials = algo == "RS256"
                        ? new Microsoft.IdentityModel.Tokens.SigningCredentials(
                                  new Microsoft.IdentityModel.Tokens.RsaSecurityKey(cert.GetRSAPrivateKey()),
                                                                                    algo)
                        : new Microsoft.IdentityModel.Tokens.SigningCredentials(
                                  new Microsoft.IdentityModel.Tokens.ECDsaSecurityKey(cert.GetECDsaPrivateKey()),
                                                                                      algo)
                };
                // This first token is created while Claims still holds only jti. It therefore
                // carries no signed_headers, and it becomes the Bearer value of the Authorization
                // header.
                var token = jwth.CreateToken(descriptor);
                //
                // Creazione dell'header Digest con l'hash sha256 del body della richiesta http
                // La richiesta usa il metodo http GET. Il body di GET e' vuoto.
                //
                string digest = null;
                // The hash input is the zero-length body read just below. The SHA-256 of zero
                // bytes never varies, so the Digest header and claim are the same on every call to
                // this method.
                var sha256 = System.Security.Cryptography.SHA256.Create();
                // Reading the empty StringContent gives a zero-length byte array, which is what
                // the digest is computed over.
                byte[] req = await content.ReadAsByteArrayAsync();
                // The header value is the prefix "SHA-256=" followed by the base64 of the 32-byte
                // hash, which is 44 base64 characters. The same string goes into the
                // signed_headers claim and into the Digest request header.
                digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(req));
                //
                // Inserimento informazioni di integrita' nella richiesta http
                // 
                var sigh = new Dictionary<string, string>();
                // The digest string added here is the same object later sent as the Digest header,
                // so the signed claim and the transmitted header cannot drift apart.
                sigh.Add("digest", digest);
                // The null-conditional call yields null only if the content had no content type.
                // The StringContent above sets one, so the value recorded is the full media type
                // with its charset parameter.
                sigh.Add("content-type", content.Headers.ContentType?.ToString());
                // This mutates the Claims dictionary of the already used descriptor. Order
                // matters: the bearer token was created before this line, so only the integrity
                // token created next carries signed_headers. Moving this line above the first
                // CreateToken would put signed_headers into both tokens.
                descriptor.Claims.Add("signed_headers", sigh);
                // Creazione Token Jws di sola integrita' da aggiungere all'Header
                var token_integrity = jwth.CreateToken(descriptor);
                //
                // Invio richiesta http con aggiunta Token con le informazioni minime di auth
                //
                HttpClient httpClient = new HttpClient();
                // A new HttpClient is created for each call to this method. The Accept header
                // lists both plain JSON and problem+json, so error bodies in either form are
                // accepted by the server's content negotiation.
                httpClient.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");
                // The bearer token carries identity (x5c, issuer, audience, jti) but not the
                // signed_headers claim.
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
                // Sent alongside the integrity token so the receiver can compare it with the
                // digest inside that token's signed_headers claim.
                httpClient.DefaultRequestHeaders.Add("Digest", digest);
                // The integrity token is the second CreateToken result, whose claims include both
                // jti and signed_headers.
                httpClient.DefaultRequestHeaders.Add("Agid-JWT-Signature", token_integrity);

                // The endpoint is built from startup options as base URL +
                // "/anagrafiche/v1.0/operatore/" + operator registration + "/siti/" + site
                // registration + "/autorizzazioni". Changing any of those options changes which
                // site's authorizations are read.
                var resp = await httpClient.GetAsync(url);
                // Controllo risposta server
                if (!resp.IsSuccessStatusCode)
                {
                    // The remote status code and reason phrase are passed to the caller as they
                    // are, so a 401 or 404 from the remote service surfaces as the same status
                    // from this endpoint.
                    throw CreateHttpResponseException(resp.StatusCode, resp.ReasonPhrase);
                }
                // The whole response body is read as a string and handed to the JSON parser below.
                var rjson = await resp.Content.ReadAsStringAsync();
                // The JsonObject used here comes from the Chilkat library imported at the top.
                // Load returns false when the text cannot be parsed, and that case is turned into
                // an RsaException.
                var jobj = new JsonObject();
                // A failed parse throws an RsaException with the JSON conversion message and code.
                // The RsaException catch below then returns it as a 500 with that error code.
                if (!jobj.Load(rjson))
                {
                    throw new RsaException(RsaException.ConversioneJsonMsg, 
                                           RsaException.ConversioneJsonErr);
                }
                else
                {
                    // NO OPERATIONS
                }
                // dx accumulates, comma-separated, the activity codes that start with "R" after
                // normalisation. It is drawn on the cover page only when non-blank.
                var dx = "";
                // ex accumulates, comma-separated, the activity codes that start with "D" after
                // normalisation. It is drawn on the cover page only when non-blank.
                var ex = "";
                // When the member is absent, ArrayOf returns null and both accumulators stay
                // empty, so the cover page shows no activity codes. Elements are read as strings
                // by index.
                var jarray = jobj.ArrayOf("attivita_recupero_smaltimento");
                if (jarray != null)
                {
                    // Size is the element count of the JSON array, so the loop visits each element
                    // once in array order.
                    for (var i = 0; i < jarray.Size; i++)
                    {
                        // Blank or whitespace-only entries are skipped by the test below and never
                        // reach the accumulators.
                        var s = jarray.StringAt(i);
                        if (!string.IsNullOrWhiteSpace(s))
                        {
                            // Upper-casing and trimming come before the prefix tests. Example: the
                            // elements "r13", " D15 " and "R3" become "R13", "D15" and "R3",
                            // giving dx = "R13, R3" and ex = "D15".
                            s = s.ToUpper().Trim();
                            // The two prefix tests are independent ifs. A code starting with any
                            // other letter goes into neither list, and no code can enter both.
                            if (s.StartsWith("R"))
                            {
                                // The first accepted code is stored without a separator, and each
                                // later one is appended after ", ".
                                if (string.IsNullOrWhiteSpace(dx))
                                {
                                    dx = s;
                                }
                                else
                                {
                                    dx += ", " + s;
                                }
                            }
                            // Same accumulation as for dx, but for codes whose first character is
                            // "D".
                            if (s.StartsWith("D"))
                            {
                                // Works like the dx branch: the first disposal code sets ex and
                                // later ones are appended after ", ".
                                if (string.IsNullOrWhiteSpace(ex))
                                {
                                    ex = s;
                                }
                                else
                                {
                                    ex += ", " + s;
                                }
                            }
                        }
                    }
                }
                // The main connection runs the lookup, count, min/max, unit, municipality and
                // record queries through cmd. Its reader dr stays open for the whole record loop.
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    // Opened once and shared by every query on cmd, including the long-running
                    // record reader; it is closed explicitly at the end and also disposed by the
                    // using block.
                    conn.Open();
                    OdbcDataReader dr;
                    var cmd = new OdbcCommand
                    {
                        Connection = conn
                    };
                    // The second connection, through cmd1, runs the four per-record child queries.
                    // They execute while dr on the main connection is still open and
                    // mid-iteration.
                    using (var conn1 = new OdbcConnection(DbUtils.GetConnectionString(0)))
                    {
                        // Opened before the date bounds are computed, so both connections are open
                        // for the rest of the method, including the PDF work.
                        conn1.Open();
                        var cmd1 = new OdbcCommand
                        {
                            Connection = conn1
                        };

                    // atop is the inclusive upper bound of the date filter. With no stop it is the
                    // current moment, time included. With a stop it becomes the last second of
                    // that day: a stop at 14:20 is truncated to 00:00, moved to 00:00 of the next
                    // day, then back one second to 23:59:59.
                    DateTime atop;
                    if (stop == null)
                    {
                        atop = DateTime.Now;
                    }
                    else
                    {
                        // The time part of the supplied stop is dropped here, so any time of day
                        // given by the caller is ignored.
                        atop = stop.Value.Date;
                        atop = atop.AddDays(1);
                        atop = atop.AddSeconds(-1);
                    }

                    // The default start is 1 January at midnight of atop's year. It therefore
                    // follows the year of the given stop, not necessarily the current year. A
                    // supplied start keeps its own time of day, since only stop is truncated.
                    if (start == null)
                    {
                        start = new DateTime(atop.Year, 1, 1, 0, 0, 0);
                    }
                    else
                    {
                        // NO OPERATION
                    }
                    // Three ? placeholders are bound positionally by ODBC in the order register,
                    // start, atop. Every query below that reuses this where must add its
                    // parameters in that exact order, because the parameter names are not used for
                    // matching.
                    string where = 
                        "WHERE rcs_registro = ?" + 
                        " AND rcs_data BETWEEN ? AND ?";
                    // Status 1 keeps rows with a non-empty transaction id, and 2 keeps rows with
                    // an empty one. Zero and any other value add no filter. A NULL transaction id
                    // satisfies neither SQL comparison, so such rows appear only when no status
                    // filter is applied.
                    switch (status)
                    {
                        case 1:
                            where += " AND rcs_transaction_id <> ''";
                            break;
                        case 2:
                            where += " AND rcs_transaction_id = ''";
                            break;
                    }
                    // If the search for the register fails, the request ends with an RsaException
                    // carrying the register error code, which the RsaException catch returns as a
                    // 500.
                    RegistriDb reg = new RegistriDb();
                    if (!RegistriDb.Search(ref cmd, registro, ref reg, false, false))
                    {
                        throw new RsaException(RsaException.RegistroCarScaMsg,
                                               RsaException.RegistroCarScaErr);
                    }
                    // Runs on the same cmd object as the search, which is why its parameters are
                    // cleared right afterwards before the count query is set up.
                    RegistroCarScaDb.Numerazione(ref cmd, ref reg);
                    cmd.Parameters.Clear();
                    // This count alone decides how many record pages the PDF gets. It uses the
                    // same filter as the record query below, so the pages match the records that
                    // will be drawn.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.regcarsca " + where);
                    cmd.Parameters.Add("registro", OdbcType.VarChar).Value = registro.Trim();
                    cmd.Parameters.Add("start", OdbcType.DateTime).Value = start.Value;
                    cmd.Parameters.Add("atop", OdbcType.DateTime).Value = atop;
                    // COUNT(*) may come back as int or long depending on the driver, so
                    // Convert.ToInt64 normalises it. count is a long, and so is the page
                    // arithmetic derived from it.
                    var count = Convert.ToInt64(cmd.ExecuteScalar());
                    // min_number and max_number stay 0, and min_date and max_date stay null, when
                    // no row matches. The cover page treats 0 and null as "print nothing" for the
                    // corresponding box.
                    int min_number = 0;
                    int max_number = 0;
                    DateTime? min_date = null;
                    DateTime? max_date = null;
                    cmd.Parameters.Clear();
                    // The ascending query feeds a loop that assigns on every row it reads.
                    // min_number and min_date therefore end up holding the last row this query
                    // returns after adaptation by QueryAdapt with the extra argument 1.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT rcs_codice_rentri, rcs_data FROM admin.regcarsca " + where +
                                       " ORDER BY rcs_codice_rentri", 1);
                    cmd.Parameters.Add("registro", OdbcType.VarChar).Value = registro.Trim();
                    cmd.Parameters.Add("start", OdbcType.DateTime).Value = start.Value;
                    cmd.Parameters.Add("atop", OdbcType.DateTime).Value = atop;
                    // Reuses cmd on the main connection. The previous reader is closed after each
                    // loop, which lets the next ExecuteReader on this connection start.
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        // Column 0, the rentri code, is read as a 32-bit integer and column 1 as a
                        // DateTime. A NULL in either column would make these getters throw, and
                        // that ends in the generic 500 handler.
                        min_number = dr.GetInt32(0);
                        min_date = dr.GetDateTime(1);
                    }
                    dr.Close();
                    cmd.Parameters.Clear();
                    // The same query in descending order fills max_number and max_date the same
                    // way: the values come from the last row the loop reads.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT rcs_codice_rentri, rcs_data FROM admin.regcarsca " + where +
                                       " ORDER BY rcs_codice_rentri DESC", 1);
                    cmd.Parameters.Add("registro", OdbcType.VarChar).Value = registro.Trim();
                    cmd.Parameters.Add("start", OdbcType.DateTime).Value = start.Value;
                    cmd.Parameters.Add("atop", OdbcType.DateTime).Value = atop;
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        max_number = dr.GetInt32(0);
                        max_date = dr.GetDateTime(1);
                    }
                    dr.Close();
                    // The template folder sits next to the executing assembly. If GetDirectoryName
                    // returns null, the site root from MapPath("/") is used instead.
                    string path = Assembly.GetExecutingAssembly().Location;
                    path = Path.GetDirectoryName(path);
                    if (path != null)
                    {
                        path += "/Template";
                    }
                    else
                    {
                        path = HostingEnvironment.MapPath("/") + "/Template";
                    }
                    // CreateDirectory does nothing when the folder exists. The timestamped
                    // temporary PDF is written into this folder below, so it must exist even
                    // though the template check comes afterwards.
                    Directory.CreateDirectory(path);
                    // The template file is read twice below: once as the source of the repeatable
                    // record pages, and once as the base document that starts with the cover page.
                    var npdffile = path + "/Format_Registro.pdf";
                    // The response wrapper is created empty here. Its Data list is created and
                    // filled with the single report only after the PDF has been saved.
                    var  l = new FacileJson<Reports>();
                    // A missing template ends the request with the template RsaException code
                    // before any PDF object is created.
                    if (!File.Exists(npdffile))
                    {
                        throw new RsaException(RsaException.TemplateRegistroMsg,
                                               RsaException.TemplateRegistroErr);
                    }
                    else
                    {
                        // NO OPERATION
                    }
                    var report = new Reports();
                    // The report name follows the pattern "Registro_<code>_<start yyyyMMdd>_<stop
                    // yyyyMMdd>.pdf". It formats the stop argument, not atop, so a null stop
                    // leaves the last date part empty, as in "Registro_ABC_<start>_.pdf".
                    report.rep_name = string.Format("Registro_{0}_{1:yyyyMMdd}_{2:yyyyMMdd}.pdf", registro.Trim(), start, stop);
                    report.rep_data = "";
                    // This copy of the template loses its first page, so it holds only the
                    // template's pages after the cover. Those pages are what gets appended once
                    // per extra record page.
                    PdfLoadedDocument loadedDocument = new PdfLoadedDocument(npdffile);
                    loadedDocument.Pages.RemoveAt(0);
                    var now = DateTime.Now;
                    // The temporary file name carries the current time down to the second. Two
                    // prints started within the same second would use the same file name.
                    var _npdffile = path + string.Format("/{0:yyyyMMdd_HHmmss}_Format_Registro.pdf",
                                                          now);
                    // The base document is a full copy of the template, cover page included. Page
                    // index 0 is the cover, and the record pages follow from index 1.
                    PdfLoadedDocument srcDoc = new PdfLoadedDocument(npdffile);
                    // Each record page holds two records, so dim is count divided by two, rounded
                    // up. For count = 5: 5/2 = 2 with remainder 1, so dim = 3, and the loop below
                    // appends for i = 2 and 3, adding the record pages twice to the template's
                    // own.
                    var dim = count/2;
                    if ((count % 2) != 0)
                    {
                        dim++;
                    }
                    // Starting at 2 accounts for the record page already in srcDoc from the
                    // template. When count is 0, 1 or 2, dim is at most 1 and nothing is appended.
                    for (int i=2; i <= dim; i++)
                    {
                        srcDoc.Append(loadedDocument);
                    }
                    // These options reduce image quality to 50, optimise fonts and page contents
                    // and strip metadata for the intermediate save. The reopened instance gets the
                    // same options again before the final save.
                    srcDoc.CompressionOptions = new PdfCompressionOptions()
                    {
                        CompressImages = true,
                        ImageQuality = 50,
                        OptimizeFont = true,
                        OptimizePageContents = true,
                        RemoveMetadata = true
                    };
                    // The merged document is saved to disk, reopened from that file, and the file
                    // is deleted straight away. All drawing below targets this reopened instance,
                    // and the temporary file does not remain in the template folder.
                    srcDoc.Save(_npdffile);             
                    srcDoc = new PdfLoadedDocument(_npdffile);
                    File.Delete(_npdffile);
                    // A 10-point font is used for check marks and cover-page values. The 7-point
                    // font at the next line is used for most per-record text.
                    PdfStandardFont mediumAnagFont = new PdfStandardFont(PdfFontFamily.Helvetica, 10);
                    PdfStandardFont smallAnagFont = new PdfStandardFont(PdfFontFamily.Helvetica, 7);
                    PdfBrush anagBrushes = PdfBrushes.Black;
                    // Four formats are defined. Left/bottom is the default for single-line text,
                    // left/top lets multi-line fields grow downward, right/bottom aligns numbers,
                    // and center/bottom centres dates and marks.
                    PdfStringFormat anagLeftFormat = new PdfStringFormat(PdfTextAlignment.Left, PdfVerticalAlignment.Bottom);
                    PdfStringFormat anagStartFormat = new PdfStringFormat(PdfTextAlignment.Left, PdfVerticalAlignment.Top);
                    PdfStringFormat anagRightFormat = new PdfStringFormat(PdfTextAlignment.Right, PdfVerticalAlignment.Bottom);
                    PdfStringFormat anagCenterFormat= new PdfStringFormat(PdfTextAlignment.Center, PdfVerticalAlignment.Bottom);
                    // Index 0 of the reopened document is the template's cover page. A failed cast
                    // gives null, which ends the request with a 404 before anything is drawn.
                    PdfLoadedPage loadedPage = srcDoc.Pages[0] as PdfLoadedPage;
                    if (loadedPage == null)
                    {
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Pagina 1non trovata");
                    }
                    else
                    {
                        // NO OPERATION
                    }
                    // The header line has the certificate issuer at 10 mm from the left and the
                    // company description at 30 mm, both 7 mm down. The same two strings are
                    // redrawn on each record page inside the loop. Vertical positions are passed
                    // to ConvertMmToPoints with false; widths, heights and x positions are not.
                    loadedPage.Graphics.DrawString(DbUtils.GetStartupOptions().RentriCertIssuer ?? "", smallAnagFont, anagBrushes,
                                                   new RectangleF(ConvertMmToPoints(10), 
                                                                  ConvertMmToPoints(7, false), 
                                                                  ConvertMmToPoints(18), 
                                                                  ConvertMmToPoints(5)), anagLeftFormat); 
                    loadedPage.Graphics.DrawString(DbUtils.GetImpoOptions().dit_desc ?? "", smallAnagFont, anagBrushes,
                                                   new RectangleF(ConvertMmToPoints(30),
                                                                  ConvertMmToPoints(7, false),
                                                                  ConvertMmToPoints(200),
                                                                  ConvertMmToPoints(5)), anagLeftFormat);              
                    // The company description is drawn a second time in the company block at 60 mm
                    // across and 23 mm down. Address and tax code follow 7 mm apart at 30 and 37
                    // mm.
                    loadedPage.Graphics.DrawString(DbUtils.GetImpoOptions().dit_desc ?? "", smallAnagFont, anagBrushes,
                                                   new RectangleF(ConvertMmToPoints(60),
                                                                  ConvertMmToPoints(23, false),
                                                                  ConvertMmToPoints(200),
                                                                  ConvertMmToPoints(5)), anagLeftFormat);     
                    // The company address is built as "address - postcode city (province)". String
                    // concatenation turns null parts into empty text, so the result always
                    // contains the separators even when every part is missing.
                    string indir = DbUtils.GetImpoOptions().dit_indirizzo + " - " +
                                   DbUtils.GetImpoOptions().dit_cap + " " +
                                   DbUtils.GetImpoOptions().dit_citta + " (" +
                                   DbUtils.GetImpoOptions().dit_prov + ")";
                    loadedPage.Graphics.DrawString(indir ?? "", smallAnagFont, anagBrushes,
                                                   new RectangleF(ConvertMmToPoints(60),
                                                                  ConvertMmToPoints(30, false),
                                                                  ConvertMmToPoints(200),
                                                                  ConvertMmToPoints(5)), anagLeftFormat);
                    loadedPage.Graphics.DrawString(DbUtils.GetImpoOptions().dit_codfis ?? "", smallAnagFont, anagBrushes,
                                                   new RectangleF(ConvertMmToPoints(60),
                                                                  ConvertMmToPoints(37, false),
                                                                  ConvertMmToPoints(200),
                                                                  ConvertMmToPoints(5)), anagLeftFormat);
                    // The local unit is looked up by the configured site registration number. The
                    // read loop overwrites ul for each row, so with several matches the last one
                    // is kept; with none, ul keeps its default values.
                    UnitaLocaliDb ul = new UnitaLocaliDb();
                    cmd.Parameters.Clear();
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.unita_locali " +
                                        "WHERE rul_num_iscr_sito = ?", 1);
                    // A null site number is bound as DBNull. In SQL, "= NULL" matches no row, so
                    // the unit stays at its defaults and the unit checkboxes below stay empty.
                    cmd.Parameters.Add("@sito", OdbcType.VarChar).Value = (object)DbUtils.GetStartupOptions().RentriNumIscizioneSito ?? DBNull.Value;
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        DbUtils.SqlRead(ref dr, ref ul, UnitaLocaliDb.GetJoinExcludeFields());
                    }
                    dr.Close();
                    ComuniDb comune = new ComuniDb();
                    // The municipality is queried only when the unit has a municipality id.
                    // Otherwise comune keeps its defaults and the unit address is built from the
                    // unit's own street and number only.
                    if (String.IsNullOrWhiteSpace(ul.rul_comune_id) == false)
                    {
                        cmd.Parameters.Clear();
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.comuni1 " +
                                            "WHERE com_cod_istat = ?", 1);
                        cmd.Parameters.Add("@istat", OdbcType.VarChar).Value = ul.rul_comune_id;
                        dr = cmd.ExecuteReader();
                        while (dr.Read())
                        {
                            DbUtils.SqlRead(ref dr, ref comune);
                        }
                        dr.Close();
                    }
                    else
                    {
                        // NO OPERATION
                    }
                    // With a postcode the unit line reads "street number - postcode city"; without
                    // one it reads "street number - city". A non-blank province is then appended
                    // in parentheses.
                    if (String.IsNullOrWhiteSpace(comune.com_cap) == false)
                    {
                        indir = ul.rul_indirizzo + " " +
                                ul.rul_civico + " - " +
                                comune.com_cap + " " +
                                comune.com_desc;
                    }
                    else
                    {
                        indir = ul.rul_indirizzo + " " +
                                ul.rul_civico + " - " +
                                comune.com_desc;
                    }
                    if (String.IsNullOrWhiteSpace(comune.com_prov) == false)
                    {
                        indir += " (" + comune.com_prov + ")";
                    }
                    else
                    {
                        // NO OPERATION
                    }
                    // The unit address goes 45 mm down, below the company tax code in the same 60
                    // mm column.
                    loadedPage.Graphics.DrawString(indir, smallAnagFont, anagBrushes,
                                                    new RectangleF(ConvertMmToPoints(60),
                                                                   ConvertMmToPoints(45, false),
                                                                   ConvertMmToPoints(200),
                                                                   ConvertMmToPoints(5)), anagLeftFormat);
                    // Only a value equal to true draws the mark, and any other value leaves the
                    // box empty. The first four activity boxes share x = 59 mm and stack at 56.3,
                    // 62.1, 67.9 and 73.2 mm. The last two sit in a second column at x = 123.2 mm.
                    if (ul.rul_produzione == true)
                    {
                        loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                       new RectangleF(ConvertMmToPoints(59),
                                                                      ConvertMmToPoints(56.3f, false),
                                                                      ConvertMmToPoints(10),
                                                                      ConvertMmToPoints(5)), anagLeftFormat);
                    }
                    else
                    {
                        // NO OPERATION
                    }
                    if (ul.rul_recupero == true)
                    {
                        loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                       new RectangleF(ConvertMmToPoints(59),
                                                                      ConvertMmToPoints(62.1f, false),
                                                                      ConvertMmToPoints(10),
                                                                      ConvertMmToPoints(5)), anagLeftFormat);
                    }
                    else
                    {
                        // NO OPERATION
                    }
                    if (ul.rul_smaltimento == true)
                    {
                        loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                       new RectangleF(ConvertMmToPoints(59),
                                                                      ConvertMmToPoints(67.9f, false),
                                                                      ConvertMmToPoints(10),
                                                                      ConvertMmToPoints(5)), anagLeftFormat);
                    }
                    else
                    {
                        // NO OPERATION
                    }
                    if (ul.rul_trasporto == true)
                    {
                        loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                       new RectangleF(ConvertMmToPoints(59),
                                                                      ConvertMmToPoints(73.2f, false),
                                                                      ConvertMmToPoints(10),
                                                                      ConvertMmToPoints(5)), anagLeftFormat);
                    }
                    else
                    {
                        // NO OPERATION
                    }
                    // The mark for this activity lands in the second column, at 72.3 mm, slightly
                    // above the transport mark in the first column.
                    if (ul.rul_centro_raccolta == true)
                    {
                        loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                       new RectangleF(ConvertMmToPoints(123.2f),
                                                                      ConvertMmToPoints(72.3f, false),
                                                                      ConvertMmToPoints(10),
                                                                      ConvertMmToPoints(5)), anagLeftFormat);
                    }
                    else
                    {
                        // NO OPERATION
                    }
                    if (ul.rul_intermediazione == true)
                    {
                        loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                       new RectangleF(ConvertMmToPoints(123.2f),
                                                                      ConvertMmToPoints(78.1f, false),
                                                                      ConvertMmToPoints(10),
                                                                      ConvertMmToPoints(5)), anagLeftFormat);
                    }
                    else
                    {
                        // NO OPERATION
                    }
                    // The recovery codes collected from the remote response print at 82 mm across
                    // on the 61.9 mm line, beside the recovery box. The disposal codes follow at
                    // 66.7 mm.
                    if (String.IsNullOrWhiteSpace(dx) == false)
                    {
                        loadedPage.Graphics.DrawString(dx, mediumAnagFont, anagBrushes,
                                                       new RectangleF(ConvertMmToPoints(82),
                                                                      ConvertMmToPoints(61.9f, false),
                                                                      ConvertMmToPoints(200),
                                                                      ConvertMmToPoints(5)), anagLeftFormat);
                    }
                    else
                    {
                        // NO OPERATION
                    }
                    if (String.IsNullOrWhiteSpace(ex) == false)
                    {
                        loadedPage.Graphics.DrawString(ex, mediumAnagFont, anagBrushes,
                                                       new RectangleF(ConvertMmToPoints(82),
                                                                      ConvertMmToPoints(66.7f, false),
                                                                      ConvertMmToPoints(200),
                                                                      ConvertMmToPoints(5)), anagLeftFormat);
                    }
                    else
                    {
                        // NO OPERATION
                    }
                    // The first record number is zero-padded to six digits, so 42 prints as
                    // "000042". Zero is also the value left when no row matched, so nothing is
                    // drawn then.
                    if (min_number != 0)
                    {
                        loadedPage.Graphics.DrawString(string.Format("{0:000000}", min_number), mediumAnagFont, anagBrushes,
                                                       new RectangleF(ConvertMmToPoints(61),
                                                                      ConvertMmToPoints(88, false),
                                                                      ConvertMmToPoints(30),
                                                                      ConvertMmToPoints(5)), anagLeftFormat);

                    }
                    else
                    {
                        // NO OPERATION
                    }
                    if  (min_date != null)
                    {
                        // Formatting a nullable DateTime with {0:dd/MM/yyyy} formats the boxed
                        // date value. The first and last dates print at 120.5 mm and 234.5 mm on
                        // the same 88 mm line as the numbers.
                        loadedPage.Graphics.DrawString(string.Format("{0:dd/MM/yyyy}", min_date), mediumAnagFont, anagBrushes,
                                                       new RectangleF(ConvertMmToPoints(120.5f),
                                                                      ConvertMmToPoints(88, false),
                                                                      ConvertMmToPoints(45),
                                                                      ConvertMmToPoints(5)), anagLeftFormat);

                    }
                    else
                    {
                        // NO OPERATION
                    }
                    // The last record number uses the same six-digit padding at x = 181 mm. It is
                    // skipped when the descending query returned no row.
                    if (max_number != 0)
                    {
                        loadedPage.Graphics.DrawString(string.Format("{0:000000}", max_number), mediumAnagFont, anagBrushes,
                                                       new RectangleF(ConvertMmToPoints(181),
                                                                      ConvertMmToPoints(88, false),
                                                                      ConvertMmToPoints(30),
                                                                      ConvertMmToPoints(5)), anagLeftFormat);

                    }
                    else
                    {
                        // NO OPERATION
                    }
                    if (max_date != null)
                    {
                        loadedPage.Graphics.DrawString(string.Format("{0:dd/MM/yyyy}", max_date), mediumAnagFont, anagBrushes,
                                                       new RectangleF(ConvertMmToPoints(234.5f),
                                                                      ConvertMmToPoints(88, false),
                                                                      ConvertMmToPoints(45),
                                                                      ConvertMmToPoints(5)), anagLeftFormat);

                    }
                    else
                    {
                        // NO OPERATION
                    }
                    // npage is the one-based page being filled, starting at 2 because page 1 is
                    // the cover. delta is the slot on that page, 0 or 1. distance is the vertical
                    // shift in millimetres between the two slots, so every per-record y value is
                    // its slot-0 value plus 85.75 × delta.
                    int npage = 2;
                    int delta = 0;
                    float distance = 85.75f;
                    cmd.Parameters.Clear();
                    // Records come ordered by year, rentri number and date. Slot assignment
                    // follows this order, so with count = 3 the first two share page 2 and the
                    // third opens page 3.
                    cmd.CommandText = DbUtils.QueryAdapt(RegistroCarScaDb.GetJoinQuery() + " " + where + " ORDER BY rcs_anno, rcs_codice_rentri, rcs_data");
                    cmd.Parameters.Add("registro", OdbcType.VarChar).Value = registro.Trim();
                    cmd.Parameters.Add("start", OdbcType.DateTime).Value = start.Value;
                    cmd.Parameters.Add("atop", OdbcType.DateTime).Value = atop;
                    // dr stays open until after the loop. The child lists for each record are
                    // therefore read through cmd1 on the second connection, not through cmd.
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        // delta reaches 2 only after both slots of a page are used. The page index
                        // then advances and the slot resets, which gives record k (from 0) page
                        // index 1 + k/2 and slot k % 2. The fifth record (k = 4) lands on Pages[3]
                        // in slot 0.
                        if (delta > 1)
                        {
                            npage++;
                            delta = 0;
                        }
                        RegistroCarScaDb item = new RegistroCarScaDb();
                        // SqlRead fills the item from the joined row. The four child lists are
                        // then set to empty lists when SqlRead leaves them null, so the Add calls
                        // below cannot hit a null list.
                        DbUtils.SqlRead(ref dr, ref item);
                        if (item.mri_list == null)
                        {
                            item.mri_list = new List<MovRiferimentiDb>();
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        if (item.mcp_list == null)
                        {
                            item.mcp_list = new List<MovCarPericoloDb>();
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        if (item.mra_list == null)
                        {
                            item.mra_list = new List<MovRaeeDb>();
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        if (item.min_list == null)
                        {
                            item.min_list = new List<MovIntermediariDb>();
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // The four child queries each select rows matching the record's register,
                        // year and code, ordered by their id. Each reader is closed before the
                        // next ExecuteReader on cmd1 because they share one command and
                        // connection.
                        cmd1.Parameters.Clear();
                        cmd1.CommandText = DbUtils.QueryAdapt(MovRiferimentiDb.GetJoinQuery() + " WHERE mri_registro = ?"
                                                                            + " AND mri_anno = ?"
                                                                            + " AND mri_codice = ?"
                                                                            + " ORDER BY mri_id");
                        // The three parameters are bound in the order of the placeholders
                        // register, year, code. The same order is repeated for each child table.
                        cmd1.Parameters.Add("@registro", OdbcType.VarChar).Value = item.rcs_registro;
                        cmd1.Parameters.Add("@anno", OdbcType.Int).Value = item.rcs_anno;
                        cmd1.Parameters.Add("@codice", OdbcType.Int).Value = item.rcs_codice;
                        var dr1 = cmd1.ExecuteReader();
                        while (dr1.Read())
                        {
                            MovRiferimentiDb riferimenti = new MovRiferimentiDb();
                            DbUtils.SqlRead(ref dr1, ref riferimenti);
                            item.mri_list.Add(riferimenti);
                        }
                        // The references list is complete before any drawing starts. Only the
                        // first eleven entries are printed further down.
                        dr1.Close();
                        cmd1.Parameters.Clear();
                        cmd1.CommandText = DbUtils.QueryAdapt(MovIntermediariDb.GetJoinQuery() + " WHERE min_registro = ?"
                                                                             + " AND min_anno = ?"
                                                                             + " AND min_codice = ?"
                                                                             + " ORDER BY min_id");
                        cmd1.Parameters.Add("@registro", OdbcType.VarChar).Value = item.rcs_registro;
                        cmd1.Parameters.Add("@anno", OdbcType.Int).Value = item.rcs_anno;
                        cmd1.Parameters.Add("@codice", OdbcType.Int).Value = item.rcs_codice;
                        dr1 = cmd1.ExecuteReader();
                        while (dr1.Read())
                        {
                            MovIntermediariDb intermediari = new MovIntermediariDb();
                            DbUtils.SqlRead(ref dr1, ref intermediari);
                            item.min_list.Add(intermediari);
                        }
                        // Only the first intermediary in this list is drawn at the end of the
                        // record.
                        dr1.Close();
                        cmd1.Parameters.Clear();
                        cmd1.CommandText = DbUtils.QueryAdapt(MovCarPericoloDb.GetJoinQuery() + " WHERE mcp_registro = ?"
                                                                            + " AND mcp_anno = ?"
                                                                            + " AND mcp_codice = ?"
                                                                            + " ORDER BY mcp_id");
                        cmd1.Parameters.Add("@registro", OdbcType.VarChar).Value = item.rcs_registro;
                        cmd1.Parameters.Add("@anno", OdbcType.Int).Value = item.rcs_anno;
                        cmd1.Parameters.Add("@codice", OdbcType.Int).Value = item.rcs_codice;
                        dr1 = cmd1.ExecuteReader();
                        while (dr1.Read())
                        {
                            MovCarPericoloDb pericoli = new MovCarPericoloDb();
                            DbUtils.SqlRead(ref dr1, ref pericoli);
                            item.mcp_list.Add(pericoli);
                        }
                        // Hazard codes are printed further down, up to fifteen per record.
                        dr1.Close();
                        cmd1.Parameters.Clear();
                        cmd1.CommandText = DbUtils.QueryAdapt(MovRaeeDb.GetJoinQuery() + " WHERE mra_registro = ?"
                                                                     + " AND mra_anno = ?"
                                                                     + " AND mra_codice = ?"
                                                                     + " ORDER BY mra_id");
                        cmd1.Parameters.Add("@registro", OdbcType.VarChar).Value = item.rcs_registro;
                        cmd1.Parameters.Add("@anno", OdbcType.Int).Value = item.rcs_anno;
                        cmd1.Parameters.Add("@codice", OdbcType.Int).Value = item.rcs_codice;
                        dr1 = cmd1.ExecuteReader();
                        while (dr1.Read())
                        {
                            MovRaeeDb raee = new MovRaeeDb();
                            DbUtils.SqlRead(ref dr1, ref raee);
                            item.mra_list.Add(raee);
                        }
                        // All four readers on cmd1 are closed at this point, so the next record
                        // can reuse cmd1 for its own child queries.
                        dr1.Close();
                        // Pagina n                        
                        loadedPage = srcDoc.Pages[npage-1] as PdfLoadedPage;
                        // The page header is drawn once per record. A page holding two records
                        // gets the same issuer and company text drawn twice at the same position.
                        loadedPage.Graphics.DrawString(DbUtils.GetStartupOptions().RentriCertIssuer ?? "", smallAnagFont, anagBrushes,
                                               new RectangleF(ConvertMmToPoints(10),
                                                              ConvertMmToPoints(7, false),
                                                              ConvertMmToPoints(18),
                                                              ConvertMmToPoints(5)), anagLeftFormat);
                        loadedPage.Graphics.DrawString(DbUtils.GetImpoOptions().dit_desc ?? "", smallAnagFont, anagBrushes,
                                                       new RectangleF(ConvertMmToPoints(30),
                                                                      ConvertMmToPoints(7, false),
                                                                      ConvertMmToPoints(200),
                                                                      ConvertMmToPoints(5)), anagLeftFormat);
                        // The null check on the page comes after the two header DrawString calls
                        // above. A page index with no PdfLoadedPage would fail at those calls
                        // first.
                        if (loadedPage == null)
                        {
                            throw CreateHttpResponseException(HttpStatusCode.NotFound, string.Format("Pagina {0} non trovata", npage));
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // The page number is written only for the first record on a page, so it is
                        // written once per page. It prints npage − 1, so the first record page
                        // shows 1 and the cover is not counted; npage = 3 prints "2".
                        if (delta == 0)
                        {
                            loadedPage.Graphics.DrawString(string.Format("{0}", (npage - 1)), smallAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(260),
                                                                          ConvertMmToPoints(188.5f, false),
                                                                          ConvertMmToPoints(15),
                                                                          ConvertMmToPoints(5)), anagStartFormat);


                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // The identifier reads register, four-digit year and six-digit rentri
                        // number separated by hyphens, e.g. "ABC-0005-000017". Its y position of
                        // 20 mm in slot 0 becomes 105.75 mm in slot 1.
                        loadedPage.Graphics.DrawString(string.Format("{0}-{1:0000}-{2:000000}",
                                                       item.rcs_registro, item.rcs_anno, item.rcs_codice_rentri),
                                                       smallAnagFont, anagBrushes,
                                                       new RectangleF(ConvertMmToPoints(30),
                                                                      ConvertMmToPoints(20 + distance * delta, false),
                                                                      ConvertMmToPoints(45),
                                                                      ConvertMmToPoints(5)), anagCenterFormat);

                        // The record date is centred in a 45 mm box 4.5 mm below the identifier,
                        // starting 1 mm further left.
                        loadedPage.Graphics.DrawString(string.Format("{0:dd/MM/yyyy}", item.rcs_data),
                                               smallAnagFont, anagBrushes,
                                               new RectangleF(ConvertMmToPoints(29),
                                                              ConvertMmToPoints(24.5f + distance * delta, false),
                                                              ConvertMmToPoints(45),
                                                              ConvertMmToPoints(5)), anagCenterFormat);
                        // The operation code is upper-cased, then matched against a 2 × 4 grid of
                        // marks. Row 30.5 mm holds DT, NP, T* and RE, and row 35.5 mm holds I, AT,
                        // M and TR, at x = 43, 53, 63 and 73 mm. "T*AT" draws both the T* and AT
                        // marks. Unlisted codes draw nothing, and a null code throws
                        // NullReferenceException, which ends as a 500.
                        switch (item.cop_code.ToUpper())
                        {
                            case "DT":
                                loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                                  new PointF(ConvertMmToPoints(43),
                                                                             ConvertMmToPoints(30.5f + distance * delta, false))); 
                                break;
                            case "NP":
                                loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                                new PointF(ConvertMmToPoints(53),
                                                                           ConvertMmToPoints(30.5f + distance * delta, false)));
                                break;
                            case "T*":
                                loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                                new PointF(ConvertMmToPoints(63),
                                                                           ConvertMmToPoints(30.5f + distance * delta, false)));
                                break;
                            case "RE":
                                loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                                new PointF(ConvertMmToPoints(73),
                                                                           ConvertMmToPoints(30.5f + distance * delta, false)));
                                break;
                            case "I":
                                loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                                new PointF(ConvertMmToPoints(43),
                                                                           ConvertMmToPoints(35.5f + distance * delta, false)));
                                break;
                            case "AT":
                                loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                                new PointF(ConvertMmToPoints(53),
                                                                           ConvertMmToPoints(35.5f + distance * delta, false)));
                                break;
                            case "M":
                                loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                                new PointF(ConvertMmToPoints(63),
                                                                           ConvertMmToPoints(35.5f + distance * delta, false)));
                                break;
                            case "TR":
                                loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                                new PointF(ConvertMmToPoints(73),
                                                                           ConvertMmToPoints(35.5f + distance * delta, false)));
                                break;
                            case "T*AT":
                                loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                                new PointF(ConvertMmToPoints(63),
                                                                           ConvertMmToPoints(30.5f + distance * delta, false)));
                                loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                                new PointF(ConvertMmToPoints(53),
                                                                           ConvertMmToPoints(35.5f + distance * delta, false)));
                                break;
                        }
                        if (item.mri_list != null)
                        { 
                            if (item.mri_list.Count > 0)
                            {
                                // At most eleven references are printed. Index 0 sits alone at
                                // 38.5 mm in the right pair of columns (47/67). After that the odd
                                // indices go to the left pair (12/35) and the even ones to the
                                // right pair, two per 4 mm row. Index 1 and 2 share 42.5 mm, and 9
                                // and 10 share 58.5 mm.
                                for (var i = 0; i < item.mri_list.Count; i++)
                                {
                                    float lft;
                                    float center;
                                    float top;
                                    switch (i)
                                    {
                                        case 0:
                                            lft = 47;
                                            center = 67;
                                            top = 38.5f;
                                            break;
                                        case 2:
                                        case 4:
                                        case 6:
                                        case 8:
                                        case 10:
                                            lft = 47;
                                            center = 67;
                                            // i / 2 * 4 is integer arithmetic. For i = 6 it gives
                                            // 3 × 4 = 12, so top = 50.5 mm, the same row as index
                                            // 5 in the left column.
                                            top = 38.5f + (i / 2 * 4);
                                            break;
                                        case 1:
                                        case 3:
                                        case 5:
                                        case 7:
                                        case 9:
                                            lft = 12;
                                            center = 35;
                                            // For odd i, (i − 1) / 2 * 4 gives the row offset. i =
                                            // 5 gives 2 × 4 = 8, so top = 50.5 mm, paired with
                                            // index 6.
                                            top = 42.5f + ((i - 1) / 2 * 4);
                                            break;
                                        default:
                                            lft = 0;
                                            center = 0;
                                            top = 0;
                                            break;
                                    }
                                    // Only the default case sets all three to zero. The break here
                                    // is outside the switch, so it leaves the for loop, and
                                    // references from the twelfth onward are not drawn.
                                    if ((lft == 0) && (center == 0) && (top == 0))
                                    {
                                        break;
                                    }
                                    else
                                    {
                                        // NO OPERATION
                                    }
                                    var mri = item.mri_list[i];
                                    // The reference code is right-aligned in an 18 mm box ending
                                    // just before its year, and zero-padded to six digits. The
                                    // year is left-aligned in a 10 mm box with four-digit padding.
                                    loadedPage.Graphics.DrawString(string.Format("{0:000000}", mri.mri_riferimento_codice), smallAnagFont, anagBrushes,
                                                    new RectangleF(ConvertMmToPoints(lft),
                                                                   ConvertMmToPoints(top + distance * delta, false),
                                                                   ConvertMmToPoints(18),
                                                                   ConvertMmToPoints(5)), anagRightFormat);
                                    loadedPage.Graphics.DrawString(string.Format("{0:0000}", mri.mri_riferimento_anno), smallAnagFont, anagBrushes,
                                                   new RectangleF(ConvertMmToPoints(center),
                                                                  ConvertMmToPoints(top + distance * delta, false),
                                                                  ConvertMmToPoints(10),
                                                                  ConvertMmToPoints(5)), anagLeftFormat);
                                }
                            }
                            else
                            {
                                // NO OPERATION
                            }
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // A rectification is printed only when both year and code are non-zero, as
                        // "code" at 32 mm and "year" at 53 mm on the 62.7 mm line of the slot.
                        if ((item.rcs_rettifica_anno != 0) && (item.rcs_rettifica_codice != 0))
                        {
                            loadedPage.Graphics.DrawString(string.Format("{0:000000}", item.rcs_rettifica_codice), smallAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(32),
                                                                          ConvertMmToPoints(62.7f + distance * delta, false),
                                                                          ConvertMmToPoints(20),
                                                                          ConvertMmToPoints(5)), anagLeftFormat);
                            loadedPage.Graphics.DrawString(string.Format("{0:0000}", item.rcs_rettifica_anno), smallAnagFont, anagBrushes,
                                                                       new RectangleF(ConvertMmToPoints(53),
                                                                                      ConvertMmToPoints(62.7f + distance * delta, false),
                                                                                      ConvertMmToPoints(25),
                                                                                      ConvertMmToPoints(5)), anagLeftFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // The instant-storage date appears only when it has a value, centred in a
                        // 25 mm box at 52 mm across and 68 mm down.
                        if (item.rcs_stoccaggio_istantaneo.HasValue)
                        {
                            loadedPage.Graphics.DrawString(string.Format("{0:dd/MM/yyyy}", item.rcs_stoccaggio_istantaneo.Value),
                                                          smallAnagFont, anagBrushes,
                                                          new RectangleF(ConvertMmToPoints(52),
                                                                         ConvertMmToPoints(68 + distance * delta, false),
                                                                         ConvertMmToPoints(25),
                                                                         ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // The notes get a 68 × 20 mm box with top alignment, so multi-line text
                        // runs downward from 79 mm within the slot.
                        if (string.IsNullOrWhiteSpace(item.rcs_annotazioni) == false)
                        {
                            loadedPage.Graphics.DrawString(item.rcs_annotazioni ?? "", smallAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(11),
                                                                          ConvertMmToPoints(79 + distance * delta, false),
                                                                          ConvertMmToPoints(68),
                                                                          ConvertMmToPoints(20)), anagStartFormat);

                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // The EER code prints at 98 mm on the slot's top line. Only null and empty
                        // are skipped here, so a whitespace-only code is still drawn.
                        if (string.IsNullOrEmpty(item.eer_code) == false)
                        { 
                            loadedPage.Graphics.DrawString(item.eer_code, smallAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(98),
                                                                          ConvertMmToPoints(20 + distance * delta, false),
                                                                          ConvertMmToPoints(30),
                                                                          ConvertMmToPoints(5)), anagLeftFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // A code starting with "U" marks the box at 109.5 mm and one starting with
                        // "S" the box at 124.5 mm, both 26 mm down. StartsWith is called directly,
                        // so a null prv_code throws and the request ends as a 500.
                        if (item.prv_code.StartsWith("U"))
                        {
                            loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                        new RectangleF(ConvertMmToPoints(109.5f),
                                                                       ConvertMmToPoints(26 + distance * delta, false),
                                                                       ConvertMmToPoints(5),
                                                                       ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        if (item.prv_code.StartsWith("S"))
                        {
                            loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                        new RectangleF(ConvertMmToPoints(124.5f),
                                                                       ConvertMmToPoints(26 + distance * delta, false),
                                                                       ConvertMmToPoints(5),
                                                                       ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // For codes ending in "99" the record's own description rcs_desc_eer is
                        // printed. Otherwise the EER name is printed. Both go in the same 53 × 9
                        // mm top-aligned box. EndsWith is called on eer_code directly, so null
                        // there raises NullReferenceException at this line.
                        if (item.eer_code.EndsWith("99") == true)
                        { 
                            if (string.IsNullOrWhiteSpace(item.rcs_desc_eer) == false)
                            {
                                loadedPage.Graphics.DrawString(item.rcs_desc_eer, smallAnagFont, anagBrushes,
                                                               new RectangleF(ConvertMmToPoints(82),
                                                                              ConvertMmToPoints(37.5f + distance * delta, false),
                                                                              ConvertMmToPoints(53),
                                                                              ConvertMmToPoints(9)), anagStartFormat);
                            }
                            else
                            {
                                // NO OPERATION
                            }
                        }
                        else
                        { 
                            if (string.IsNullOrWhiteSpace(item.eer_name) == false)
                            { 
                                loadedPage.Graphics.DrawString(item.eer_name, smallAnagFont, anagBrushes,
                                                               new RectangleF(ConvertMmToPoints(82),
                                                                              ConvertMmToPoints(37.5f + distance * delta, false),
                                                                              ConvertMmToPoints(53),
                                                                              ConvertMmToPoints(9)), anagStartFormat);
                            }
                            else
                            {
                                // NO OPERATION
                            }
                        }
                        if (item.mcp_list != null)
                        { 
                            // Up to fifteen hazard codes are laid out. Indices 0–4 sit on the 44
                            // mm line from x = 115 mm in 6.5 mm steps, and indices 5–14 sit on the
                            // 48.5 mm line from x = 80 mm in 7.1 mm steps. i = 3 gives 134.5 mm,
                            // and i = 7 gives 80 + 14.2 = 94.2 mm.
                            for (var i=0; i < item.mcp_list.Count; i++)
                            {
                                float lft;
                                float top;
                                if ((i >= 0) && (i <= 4))
                                {
                                    lft = 115 + (6.5f * i);
                                    top = 44;
                                }
                                else if ((i >= 5) && (i <= 14))
                                {
                                    lft = 80 + (7.1f * (i - 5));
                                    top = 48.5f;
                                }
                                else
                                { 
                                    lft=0; 
                                    top=0; 
                                }
                                // The zero pair is produced only for i ≥ 15, and the break then
                                // ends the loop, so later hazard codes are not printed.
                                if ((lft == 0) && (top == 0))
                                {
                                    break;
                                }
                                else
                                {
                                    // NO OPERATION
                                }
                                var item_a1 = item.mcp_list[i];
                                loadedPage.Graphics.DrawString(item_a1.cap_code,
                                                               smallAnagFont, anagBrushes,
                                                               new RectangleF(ConvertMmToPoints(lft),
                                                                              ConvertMmToPoints(top + distance * delta, false),
                                                                              ConvertMmToPoints(8),
                                                                              ConvertMmToPoints(5)), anagLeftFormat);
                            }
                        }
                        else
                        {
                            // NO OPERATION
                        }                        
                        // The physical state code prints in a narrow 6 mm box at 97 mm across, on
                        // the same 53 mm line as the quantity.
                        if (string.IsNullOrWhiteSpace(item.stf_code) == false)
                        {
                            loadedPage.Graphics.DrawString(item.stf_code, smallAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(97),
                                                                          ConvertMmToPoints(53 + distance * delta, false),
                                                                          ConvertMmToPoints(6),
                                                                          ConvertMmToPoints(5)), anagLeftFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // {0:N2} uses the current culture, so a quantity of 1234.5 prints as
                        // "1,234.50" under an English culture and "1.234,50" under an Italian one.
                        // The value is right-aligned in a 26 mm box.
                        loadedPage.Graphics.DrawString(string.Format("{0:N2}", item.rcs_quantita), smallAnagFont, anagBrushes,
                                                       new RectangleF(ConvertMmToPoints(117),
                                                                      ConvertMmToPoints(53 + distance * delta, false),
                                                                      ConvertMmToPoints(26),
                                                                      ConvertMmToPoints(5)), anagRightFormat);
                        // The unit of measure is compared case-insensitively, so "kg", "Kg" and
                        // "KG" all mark the kilogram box. "L" or "l" marks the litre box 13 mm to
                        // the right.
                        if (String.Compare(item.rcs_um, "KG", true) == 0)
                        {
                            loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(127),
                                                                          ConvertMmToPoints(58 + distance * delta, false),
                                                                          ConvertMmToPoints(5),
                                                                          ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        if (String.Compare(item.rcs_um, "L", true) == 0)
                        {
                            loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(140),
                                                                          ConvertMmToPoints(58 + distance * delta, false),
                                                                          ConvertMmToPoints(5),
                                                                          ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // For "R" operation codes the leading letter is dropped, so "R13" prints
                        // as "13" at 105 mm. "D" codes print the same way at 120 mm. A null
                        // opr_code throws at StartsWith.
                        if (item.opr_code.StartsWith("R"))
                        {
                            loadedPage.Graphics.DrawString(item.opr_code.Substring(1), 
                                                           smallAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(105),
                                                                          ConvertMmToPoints(62.3f + distance * delta, false),
                                                                          ConvertMmToPoints(9),
                                                                          ConvertMmToPoints(5)), anagLeftFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        if (item.opr_code.StartsWith("D"))
                        {
                            loadedPage.Graphics.DrawString(item.opr_code.Substring(1),
                                                           smallAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(120),
                                                                          ConvertMmToPoints(62.3f + distance * delta, false),
                                                                          ConvertMmToPoints(9),
                                                                          ConvertMmToPoints(5)), anagLeftFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // All RAEE codes are joined with ", " in list order, e.g. "A, B, C" for
                        // three entries, into one top-aligned 44 mm box. The blank check can only
                        // fail when the single or concatenated codes are blank.
                        if (item.mra_list != null)
                        { 
                            if (item.mra_list.Count > 0)
                            {
                                string codes = item.mra_list[0].rae_code;
                                for (var i = 1; i < item.mra_list.Count; i++)
                                {
                                    codes += ", " + item.mra_list[i].rae_code;
                                }
                                if (string.IsNullOrWhiteSpace(codes) == false)
                                { 
                                    loadedPage.Graphics.DrawString(codes, smallAnagFont, anagBrushes,
                                                                   new RectangleF(ConvertMmToPoints(103),
                                                                                  ConvertMmToPoints(69 + distance * delta, false),
                                                                                  ConvertMmToPoints(44),
                                                                                  ConvertMmToPoints(5)), anagStartFormat);
                                }
                                else
                                {
                                    // NO OPERATION
                                }
                            }
                            else
                            {
                                // NO OPERATION
                            }
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // Vehicle fields occupy the 71–75 mm band of the slot: the mark at 102 mm,
                        // then the public-safety register text at 86 mm and its date at 120 mm on
                        // the 75 mm line.
                        if (item.rcs_veicolo_fuori_uso == true)
                        {
                            loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(102),
                                                                          ConvertMmToPoints(71 + distance * delta, false),
                                                                          ConvertMmToPoints(5),
                                                                          ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        if (string.IsNullOrWhiteSpace(item.rcs_veicolo_fuori_uso_reg_pubblica_sicurezza) == false)
                        {
                            loadedPage.Graphics.DrawString(item.rcs_veicolo_fuori_uso_reg_pubblica_sicurezza, smallAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(86),
                                                                          ConvertMmToPoints(75 + distance * delta, false),
                                                                          ConvertMmToPoints(30),
                                                                          ConvertMmToPoints(5)), anagLeftFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        if (item.rcs_veicolo_fuori_uso_data.HasValue)
                        {
                            loadedPage.Graphics.DrawString(string.Format("{0:dd/MM/yyyy}", item.rcs_veicolo_fuori_uso_data.Value), smallAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(120),
                                                                          ConvertMmToPoints(75 + distance * delta, false),
                                                                          ConvertMmToPoints(25),
                                                                          ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // Material code, quantity (N2, culture-dependent, right-aligned) and name
                        // are printed together, but only when the material code is non-blank. With
                        // a blank code the quantity and name are skipped even if set.
                        if (string.IsNullOrWhiteSpace(item.mat_code) == false)
                        {
                            loadedPage.Graphics.DrawString(item.mat_code, smallAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(96),
                                                                          ConvertMmToPoints(85 + distance * delta, false),
                                                                          ConvertMmToPoints(5),
                                                                          ConvertMmToPoints(5)), anagLeftFormat);
                            loadedPage.Graphics.DrawString(string.Format("{0:N2}", item.rcs_mat_quantita), smallAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(119),
                                                                          ConvertMmToPoints(85 + distance * delta, false),
                                                                          ConvertMmToPoints(24),
                                                                          ConvertMmToPoints(5)), anagRightFormat);
                            loadedPage.Graphics.DrawString(item.mat_name, smallAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(87),
                                                                          ConvertMmToPoints(90 + distance * delta, false),
                                                                          ConvertMmToPoints(55),
                                                                          ConvertMmToPoints(5)), anagLeftFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // The FIR number prints at 178 mm across on the 18.5 mm line, opening the
                        // transport column of the slot.
                        if (string.IsNullOrWhiteSpace(item.rcs_numero_fir) == false)
                        {
                            loadedPage.Graphics.DrawString(item.rcs_numero_fir, smallAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(178),
                                                                          ConvertMmToPoints(18.5f + distance * delta, false),
                                                                          ConvertMmToPoints(37),
                                                                          ConvertMmToPoints(5)), anagLeftFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        if (item.rcs_trasporto_transfrontaliero == true)
                        {
                            loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(178),
                                                                          ConvertMmToPoints(23.5f + distance * delta, false),
                                                                          ConvertMmToPoints(5),
                                                                          ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // The transport type code is drawn only when its numeric key is non-zero.
                        // A null code then prints as an empty string.
                        if (item.rcs_ttt != 0)
                        {
                            loadedPage.Graphics.DrawString(item.ttt_code == null ? "" : item.ttt_code, smallAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(192),
                                                                          ConvertMmToPoints(23 + distance * delta, false),
                                                                          ConvertMmToPoints(24),
                                                                          ConvertMmToPoints(5)), anagLeftFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // Transport start and end dates are centred in the same 38 mm wide column
                        // at 27.5 and 37 mm. A missing value leaves its line empty.
                        if (item.rcs_data_inizio_ttr.HasValue)
                        {
                            loadedPage.Graphics.DrawString(string.Format("{0:dd/MM/yyyy}", item.rcs_data_inizio_ttr.Value), smallAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(176),
                                                                          ConvertMmToPoints(27.5f + distance * delta, false),
                                                                          ConvertMmToPoints(38),
                                                                          ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }

                        if (item.rcs_data_fine_trasporto.HasValue)
                        {
                            loadedPage.Graphics.DrawString(string.Format("{0:dd/MM/yyyy}", item.rcs_data_fine_trasporto.Value), smallAnagFont, anagBrushes,
                                                           new RectangleF(ConvertMmToPoints(176),
                                                                          ConvertMmToPoints(37 + distance * delta, false),
                                                                          ConvertMmToPoints(38),
                                                                          ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }

                        // A verified weight of zero is treated as absent and not printed. Other
                        // values use N2 formatting, right-aligned in a 34 mm box.
                        if (item.rcs_peso_verificato != 0)
                        {
                            loadedPage.Graphics.DrawString(string.Format("{0:N2}", item.rcs_peso_verificato), smallAnagFont, anagBrushes,
                                                                          new RectangleF(ConvertMmToPoints(176),
                                                                                         ConvertMmToPoints(41 + distance * delta, false),
                                                                                         ConvertMmToPoints(34),
                                                                                         ConvertMmToPoints(5)), anagRightFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // The case-insensitive "T" and "P" comparisons mark boxes at 177.5 and
                        // 197.5 mm. Any other transport code, including null, marks neither.
                        if (String.Compare(item.trs_code, "T", true) == 0)
                        {
                            loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                                                new RectangleF(ConvertMmToPoints(177.5f),
                                                                                               ConvertMmToPoints(48.2f + distance * delta, false),
                                                                                               ConvertMmToPoints(5),
                                                                                               ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        if (String.Compare(item.trs_code, "P", true) == 0)
                        {
                            loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                                                new RectangleF(ConvertMmToPoints(197.5f),
                                                                                               ConvertMmToPoints(48.2f + distance * delta, false),
                                                                                               ConvertMmToPoints(5),
                                                                                               ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        if (item.rcs_trs_qta != 0)
                        {
                            loadedPage.Graphics.DrawString(string.Format("{0:N2}", item.rcs_trs_qta), smallAnagFont, anagBrushes,
                                                                                new RectangleF(ConvertMmToPoints(163),
                                                                                               ConvertMmToPoints(52 + distance * delta, false),
                                                                                               ConvertMmToPoints(18),
                                                                                               ConvertMmToPoints(5)), anagRightFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // The comparisons "Kg" and "l" ignore case, so "KG", "kg", "L" and "l" all
                        // match. They mark the boxes at 202 and 210 mm on the 53 mm line.
                        if (String.Compare(item.rcs_trs_mis, "Kg", true) == 0)
                        {
                            loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                                                new RectangleF(ConvertMmToPoints(202),
                                                                                               ConvertMmToPoints(53 + distance * delta, false),
                                                                                               ConvertMmToPoints(5),
                                                                                               ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        if (String.Compare(item.rcs_trs_mis, "l", true) == 0)
                        {
                            loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                                                new RectangleF(ConvertMmToPoints(210),
                                                                                               ConvertMmToPoints(53 + distance * delta, false),
                                                                                               ConvertMmToPoints(5),
                                                                                               ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // NC, IR and A mark boxes at 169, 181 and 193 mm. The else-if that prints
                        // crs_name is attached only to the "A" test. For NC, IR or any other code
                        // crs_name is still printed when non-blank, while "A" prints rcs_crs_name
                        // instead.
                        if (String.Compare(item.crs_code, "NC", true) == 0)
                        {
                            loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                                                new RectangleF(ConvertMmToPoints(169),
                                                                                               ConvertMmToPoints(57.3f + distance * delta, false),
                                                                                               ConvertMmToPoints(5),
                                                                                               ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        if (String.Compare(item.crs_code, "IR", true) == 0)
                        {
                            loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                                                new RectangleF(ConvertMmToPoints(181),
                                                                                               ConvertMmToPoints(57.3f + distance * delta, false),
                                                                                               ConvertMmToPoints(5),
                                                                                               ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        if (String.Compare(item.crs_code, "A", true) == 0)
                        {
                            loadedPage.Graphics.DrawString("X", mediumAnagFont, anagBrushes,
                                                                                new RectangleF(ConvertMmToPoints(193),
                                                                                               ConvertMmToPoints(57.3f + distance * delta, false),
                                                                                               ConvertMmToPoints(5),
                                                                                               ConvertMmToPoints(5)), anagCenterFormat);
                            loadedPage.Graphics.DrawString(item.rcs_crs_name, mediumAnagFont, anagBrushes,
                                                                                new RectangleF(ConvertMmToPoints(150),
                                                                                               ConvertMmToPoints(61 + distance * delta, false),
                                                                                               ConvertMmToPoints(65),
                                                                                               ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        if (String.IsNullOrWhiteSpace(item.crs_name) == false)
                        {
                            loadedPage.Graphics.DrawString(item.crs_name ?? "", mediumAnagFont, anagBrushes,
                                                                                new RectangleF(ConvertMmToPoints(150),
                                                                                               ConvertMmToPoints(61 + distance * delta, false),
                                                                                               ConvertMmToPoints(65),
                                                                                               ConvertMmToPoints(5)), anagCenterFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // Which party blocks print depends on rcs_cop. Values up to 4 and 9 print
                        // the client in the producer block (x 152–171 mm). Values above 4 other
                        // than 8 and 9 print the client in the destination block. 8 and 9 print
                        // the destination fields there. So 9 fills both blocks and 8 only the
                        // destination block.
                        if ((item.rcs_cop <= 4) || (item.rcs_cop == 9))
                        { 
                            // s always contains " - ", so the blank test below never skips it.
                            // With empty address and city the line prints just " - ".
                            string s = item.cli_indirizzo + " - " + item.cli_citta;
                            if (string.IsNullOrWhiteSpace(item.cli_prov) == false)
                            {
                                s += " (" + item.cli_prov + ")";
                            }
                            if (string.IsNullOrWhiteSpace(item.cli_desc) == false)
                            {
                                loadedPage.Graphics.DrawString(item.cli_desc ?? "", smallAnagFont, anagBrushes,
                                                               new RectangleF(ConvertMmToPoints(171),
                                                                              ConvertMmToPoints(74 + distance * delta, false),
                                                                              ConvertMmToPoints(47),
                                                                              ConvertMmToPoints(5)), anagLeftFormat);
                            }
                            else
                            {
                                // NO OPERATION
                            }
                            if (string.IsNullOrWhiteSpace(s) == false)
                            {
                                loadedPage.Graphics.DrawString(s, smallAnagFont, anagBrushes,
                                                               new RectangleF(ConvertMmToPoints(152),
                                                                              ConvertMmToPoints(78 + distance * delta, false),
                                                                              ConvertMmToPoints(67),
                                                                              ConvertMmToPoints(5)), anagLeftFormat);
                            }
                            else
                            {
                                // NO OPERATION
                            }
                            if (string.IsNullOrWhiteSpace(item.cli_codfis) == false)
                            {
                                loadedPage.Graphics.DrawString(item.cli_codfis ?? "", smallAnagFont, anagBrushes,
                                                               new RectangleF(ConvertMmToPoints(171),
                                                                              ConvertMmToPoints(82 + distance * delta, false),
                                                                              ConvertMmToPoints(45),
                                                                              ConvertMmToPoints(5)), anagLeftFormat);
                            }
                            else
                            {
                                // NO OPERATION
                            }
                            // The production place is printed only within this producer block, at
                            // 90 mm, the lowest line of the block.
                            if (string.IsNullOrWhiteSpace(item.rcs_luogo_produzione) == false)
                            {
                                loadedPage.Graphics.DrawString(item.rcs_luogo_produzione ?? "", smallAnagFont, anagBrushes,
                                                               new RectangleF(ConvertMmToPoints(153),
                                                                              ConvertMmToPoints(90 + distance * delta, false),
                                                                              ConvertMmToPoints(63),
                                                                              ConvertMmToPoints(5)), anagLeftFormat);
                            }
                            else
                            {
                                // NO OPERATION
                            }
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // Carrier name, address line (top-aligned, 9 mm tall), tax code and
                        // register entry stack at 18, 24.5, 28.3 and 32.3 mm in the 222–243 mm
                        // column. The address line is drawn when either address or city is
                        // non-blank.
                        if (string.IsNullOrWhiteSpace(item.vet_desc) == false)
                        {
                            loadedPage.Graphics.DrawString(item.vet_desc, smallAnagFont, anagBrushes,
                                                            new RectangleF(ConvertMmToPoints(243),
                                                                           ConvertMmToPoints(18 + distance * delta, false),
                                                                           ConvertMmToPoints(45),
                                                                           ConvertMmToPoints(5)), anagLeftFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        if ((string.IsNullOrWhiteSpace(item.vet_indirizzo) == false) ||
                            (string.IsNullOrWhiteSpace(item.vet_citta) == false))
                        {
                            string s = item.vet_indirizzo + " - " + item.vet_citta;
                            if (!string.IsNullOrWhiteSpace(item.vet_prov))
                            {
                                s += " (" + item.vet_prov + ")";
                            }
                            else
                            {
                                // NO OPERATION
                            }
                            loadedPage.Graphics.DrawString(s, smallAnagFont, anagBrushes,
                                                            new RectangleF(ConvertMmToPoints(222),
                                                                           ConvertMmToPoints(24.5f + distance * delta, false),
                                                                           ConvertMmToPoints(67),
                                                                           ConvertMmToPoints(9)), anagStartFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        if (string.IsNullOrWhiteSpace(item.vet_codfis) == false)
                        {
                            loadedPage.Graphics.DrawString(item.vet_codfis ?? "", smallAnagFont, anagBrushes,
                                                            new RectangleF(ConvertMmToPoints(243),
                                                                          ConvertMmToPoints(28.3f + distance * delta, false),
                                                                          ConvertMmToPoints(45),
                                                                          ConvertMmToPoints(9)), anagStartFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        if (string.IsNullOrWhiteSpace(item.vet_albo_gest_amb) == false)
                        {
                            loadedPage.Graphics.DrawString(item.vet_albo_gest_amb ?? "", smallAnagFont, anagBrushes,
                                                            new RectangleF(ConvertMmToPoints(243),
                                                                           ConvertMmToPoints(32.3f + distance * delta, false),
                                                                           ConvertMmToPoints(45),
                                                                           ConvertMmToPoints(9)), anagStartFormat);
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // Here the client appears as the destination: name at 39.4 mm, address at
                        // 44 mm, tax code at 50 mm and authorization number at 54.3 mm, the same
                        // positions the destination fields use for codes 8 and 9.
                        if (item.rcs_cop > 4 && item.rcs_cop != 9 && item.rcs_cop != 8)
                        { 
                            if (string.IsNullOrWhiteSpace(item.cli_desc) == false)
                            {
                                loadedPage.Graphics.DrawString(item.cli_desc, smallAnagFont, anagBrushes,
                                                               new RectangleF(ConvertMmToPoints(243),
                                                                              ConvertMmToPoints(39.4f + distance * delta, false),
                                                                              ConvertMmToPoints(47),
                                                                              ConvertMmToPoints(5)), anagLeftFormat);
                            }
                            else
                            {
                                // NO OPERATION
                            } 
                            // As in the producer block, s always contains " - ", so the address
                            // line is drawn even when both address and city are empty.
                            string s = item.cli_indirizzo + " - " + item.cli_citta;
                            if (string.IsNullOrWhiteSpace(item.cli_prov) == false)
                            {
                                s += " (" + item.cli_prov + ")";
                            }
                            else
                            {
                                // NO OPERATION
                            }
                            if (string.IsNullOrWhiteSpace(s) == false)
                            {
                                loadedPage.Graphics.DrawString(s, smallAnagFont, anagBrushes,
                                                               new RectangleF(ConvertMmToPoints(222),
                                                                              ConvertMmToPoints(44 + distance * delta, false),
                                                                              ConvertMmToPoints(67),
                                                                              ConvertMmToPoints(5)), anagLeftFormat);
                            }
                            else
                            {
                                // NO OPERATION
                            }
                            if (string.IsNullOrWhiteSpace(item.cli_codfis) == false)
                            {
                                loadedPage.Graphics.DrawString(item.cli_codfis ?? "", smallAnagFont, anagBrushes,
                                                               new RectangleF(ConvertMmToPoints(243),
                                                                              ConvertMmToPoints(50 + distance * delta, false),
                                                                              ConvertMmToPoints(45),
                                                                              ConvertMmToPoints(9)), anagStartFormat);
                            }
                            else
                            {
                                // NO OPERATION
                            }
                            if (string.IsNullOrWhiteSpace(item.cli_num_autorizzazione) == false)
                            {
                                loadedPage.Graphics.DrawString(item.cli_num_autorizzazione ?? "", smallAnagFont, anagBrushes,
                                                               new RectangleF(ConvertMmToPoints(243),
                                                                              ConvertMmToPoints(54.3f + distance * delta, false),
                                                                              ConvertMmToPoints(45),
                                                                              ConvertMmToPoints(9)), anagStartFormat);
                            }
                            else
                            {
                                // NO OPERATION
                            }
                        }
                        // Codes 8 and 9 print the dedicated destination fields at the same
                        // coordinates the client uses above. This block and the one above never
                        // both run for one record.
                        if (item.rcs_cop == 9 || item.rcs_cop == 8)
                        { 
                            if (string.IsNullOrWhiteSpace(item.dst_desc) == false)
                            {
                                loadedPage.Graphics.DrawString(item.dst_desc ?? "", smallAnagFont, anagBrushes,
                                                               new RectangleF(ConvertMmToPoints(243),
                                                                              ConvertMmToPoints(39.4f + distance * delta, false),
                                                                              ConvertMmToPoints(47),
                                                                              ConvertMmToPoints(5)), anagLeftFormat);
                            }
                            else
                            {
                                // NO OPERATION
                            }
                            // The destination address follows the same "address - city (province)"
                            // pattern, with the province only when non-blank.
                            string s = item.dst_indirizzo + " - " + item.dst_citta;
                            if (string.IsNullOrWhiteSpace(item.dst_prov) == false)
                            {
                                s += " (" + item.dst_prov + ")";
                            }
                            else
                            {
                                // NO OPERATION
                            }
                            if (string.IsNullOrWhiteSpace(s) == false)
                            {
                                loadedPage.Graphics.DrawString(s, smallAnagFont, anagBrushes,
                                                               new RectangleF(ConvertMmToPoints(222),
                                                                              ConvertMmToPoints(44 + distance * delta, false),
                                                                              ConvertMmToPoints(67),
                                                                              ConvertMmToPoints(5)), anagLeftFormat);
                            }
                            else
                            {
                                // NO OPERATION
                            }
                            if (string.IsNullOrWhiteSpace(item.dst_codfis) == false)
                            {
                                loadedPage.Graphics.DrawString(item.dst_codfis ?? "", smallAnagFont, anagBrushes,
                                                               new RectangleF(ConvertMmToPoints(243),
                                                                              ConvertMmToPoints(50 + distance * delta, false),
                                                                              ConvertMmToPoints(45),
                                                                              ConvertMmToPoints(9)), anagStartFormat);
                            }
                            else
                            {
                                // NO OPERATION
                            }
                            if (string.IsNullOrWhiteSpace(item.dst_num_autorizzazione) == false)
                            {
                                loadedPage.Graphics.DrawString(item.dst_num_autorizzazione ?? "", smallAnagFont, anagBrushes,
                                                               new RectangleF(ConvertMmToPoints(243),
                                                                              ConvertMmToPoints(54.3f + distance * delta, false),
                                                                              ConvertMmToPoints(45),
                                                                              ConvertMmToPoints(9)), anagStartFormat);
                            }
                            else
                            {
                                // NO OPERATION
                            }
                        }
                        // Only the first intermediary of the ordered list is printed. Its name is
                        // top-aligned in a 65 × 9 mm box at 70 mm, with tax code and register
                        // entry at 74 and 78.3 mm.
                        if (item.min_list != null)
                        { 
                            if (item.min_list.Count > 0)
                            {
                                MovIntermediariDb m = item.min_list[0];
                                if (string.IsNullOrWhiteSpace(m.cli_desc) == false)
                                {
                                    loadedPage.Graphics.DrawString(m.cli_desc ?? "", smallAnagFont, anagBrushes,
                                                                   new RectangleF(ConvertMmToPoints(220),
                                                                                  ConvertMmToPoints(70 + distance * delta, false),
                                                                                  ConvertMmToPoints(65),
                                                                                  ConvertMmToPoints(9)), anagStartFormat);
                                }
                                else
                                {
                                    // NO OPERATION
                                }
                                if (string.IsNullOrWhiteSpace(m.cli_codfis) == false)
                                {
                                    loadedPage.Graphics.DrawString(m.cli_codfis ?? "", smallAnagFont, anagBrushes,
                                                                   new RectangleF(ConvertMmToPoints(243),
                                                                                  ConvertMmToPoints(74 + distance * delta, false),
                                                                                  ConvertMmToPoints(45),
                                                                                  ConvertMmToPoints(9)), anagStartFormat);
                                }
                                else
                                {
                                    // NO OPERATION
                                }
                                if (string.IsNullOrWhiteSpace(m.cli_albo_gest_amb) == false)
                                {
                                    loadedPage.Graphics.DrawString(m.cli_albo_gest_amb ?? "", smallAnagFont, anagBrushes,
                                                                   new RectangleF(ConvertMmToPoints(243),
                                                                                  ConvertMmToPoints(78.3f + distance * delta, false),
                                                                                  ConvertMmToPoints(45),
                                                                                  ConvertMmToPoints(9)), anagStartFormat);
                                }
                                else
                                {
                                    // NO OPERATION
                                }
                            }
                            else
                            {
                                // NO OPERATION
                            }
                        }
                        else
                        {
                            // NO OPERATION
                        }
                        // Advancing the slot after drawing is what the check at the top of the
                        // loop relies on to move to the next page once both slots are used.
                        delta++;
                    }
                    // Both connections are closed explicitly here, and the enclosing using blocks
                    // dispose them again on return or on an exception.
                    dr.Close();
                    conn1.Close();
                    conn.Close();
                    // The compression options set before the intermediate save belonged to the
                    // earlier document instance. The reopened srcDoc needs its own options before
                    // the final save.
                    srcDoc.CompressionOptions = new PdfCompressionOptions()
                    {
                        CompressImages = true,
                        ImageQuality = 50,
                        OptimizeFont = true,
                        OptimizePageContents = true,
                        RemoveMetadata = true
                    };
                    MemoryStream ms = new MemoryStream();
                    // The finished PDF is saved to memory only, and Close(true) then releases the
                    // document. Nothing of the final output is written to the template folder.
                    srcDoc.Save(ms);
                    srcDoc.Close(true);
                    // The whole PDF is base64-encoded into rep_data. The response size grows with
                    // page count by about four thirds of the PDF's byte size.
                    report.rep_data = Convert.ToBase64String(ms.ToArray());
                    // Data is created here when still null, so the response always carries a list
                    // with exactly this one report.
                    if (l.Data == null)
                    {
                        l.Data = new List<Reports>();
                    }
                    else
                    {
                        // NO OPERATION
                    }
                    l.Data.Add(report);
                    // RecordsTotal counts reports, not register records, so it becomes 1 for a
                    // fresh response object.
                    l.RecordsTotal = l.RecordsTotal + 1;
                    // Returning from inside both using blocks disposes the two connections after
                    // the explicit Close calls above.
                    return l;
                    }
                }   
            }
            catch (RsaException e)
            {
                // The RsaException's own error code, message and stack trace go into the response
                // body with the RSA_EXCEPTION type. The template, register-lookup and
                // JSON-conversion failures above arrive here.
                var r = new RsaResponse(ExceptionsType.RSA_EXCEPTION,
                                              e.GetError(),
                                              e.Message,
                                              e.GetStackTrace(),
                                              null,
                                              null,
                                              null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (OdbcException e)
            {
                // The native error of the first ODBC error record becomes the response code. It
                // stays 0 when the exception carries no error records.
                int erc = 0;
                if (e.Errors.Count > 0)
                {
                    erc = e.Errors[0].NativeError;
                }
                var r = new RsaResponse(ExceptionsType.ODBC_EXCEPTION,
                                        erc,
                                        e.Message,
                                        e.StackTrace,
                                        null,
                                        null,
                                        null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
            catch (CryptographicException)
            {
                // Rethrown unchanged, without an RsaResponse wrapper. Errors such as a wrong
                // certificate password or unreadable certificate file from the certificate
                // constructor reach the host's default handling.
                throw;
            }
            catch (HttpException)
            {
                // HttpException is passed through as it is, keeping whatever status code it
                // already carries.
                throw;
            }
            catch (HttpResponseException e)
            {
                // Any HttpResponseException raised inside the try is logged through Serilog with
                // its type, message and stack trace, then rethrown unchanged. This can include the
                // status passed through from the remote call or the page-not-found responses.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName +
                                  ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                // Everything not caught above ends here with code 0 and GENERIC_EXCEPTION. That
                // includes the unsupported-key exception and null-reference failures on record
                // fields.
                var r = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION,
                                        0,
                                        e.Message,
                                        e.StackTrace,
                                        null,
                                        null,
                                        null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, r);
            }
        }
    }
}
