/*
 * Serves image records stored in admin.artimag2 over HTTP, keyed by an item code (img_codice) and
 * a numeric format (img_formato). Rows with an odd format are returned as thumbnails and rows with
 * an even format make up the image list. Every action first trims the code and upper-cases it
 * unless it has one of the special underscore-wrapped prefixes. Post stores uploaded files at the
 * next free even format and reads back the odd row after it. Swap and Delete change rows through
 * DbUtils.SqlWrite and then call GetThumbnails to return the refreshed set for the same code.
 * Database, application and unexpected errors become HTTP 500 responses, and
 * HttpResponseExceptions raised inside a try block are logged and passed on unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Hosting;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Cross-origin calls are allowed from any origin, with any header and any method, for every
    /// action of this controller.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    // ReSharper disable once InconsistentNaming
    public class ImageController : RsaApiController
    {
        /// <summary>
        /// Returns every odd-format row for one code, ordered by format. When nothing matches, the
        /// result has null Data and RecordsTotal 0 rather than a 404, because Swap and Delete rely
        /// on this to return whatever thumbnails remain.
        /// </summary>
        [HttpGet]
        [Route("api/image/getthumbnails/{codice}")]
        public FacileJson<ArtimagDb> GetThumbnails(string codice)
        {
            if (string.IsNullOrWhiteSpace(codice))
            {
                // This check runs outside the try block, so the 400 response goes straight to the
                // caller and is not logged by the HttpResponseException handler.
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Invalid input value");
            }
            codice = codice.Trim();
            // Net effect of this line and the five after it: a trimmed code that starts with _for,
            // _ute, _age, _ope or _cli and ends with an underscore keeps its case, and every other
            // code is upper-cased. Because of the later _cli test, the length of 15 does not
            // change the outcome. For example "_cli7_" stays as it is and "ab12" becomes "AB12".
            var isnull = !(codice.StartsWith("_cli") && codice.EndsWith("_") && codice.Length == 15);
            if (codice.StartsWith("_for") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_ute") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_age") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_ope") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_cli") && codice.EndsWith("_")) isnull = false;
            if (isnull)
            {
                codice = codice.ToUpper();
            }

            FacileJson<ArtimagDb> json = new FacileJson<ArtimagDb>();
            try
            {
                // Connection string slot 0 is the one used by every action that opens its own
                // connection in this controller.
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    connection.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = connection,
                        CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.artimag2 "
                                      + "WHERE img_codice = " + codice.SqlQuote()
                                      + " AND Mod(img_formato, 2) <> 0 "
                                      + "ORDER BY img_formato, img_codice")
                    };
                    cmd.Parameters.Clear();
                    var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        ArtimagDb item = new ArtimagDb();
                        // SqlRead fills the new item from the reader's current row, passing both
                        // by ref.
                        DbUtils.SqlRead(ref reader, ref item);
                        // Data is created only when the first row arrives, so it stays null for an
                        // empty result. GetImageList and GetImage use that null to decide on a
                        // 404.
                        if (json.Data == null)
                        {
                            json.Data = new List<ArtimagDb>();
                        }
                        json.Data.Add(item);
                        json.RecordsTotal++;
                    }
                    reader.Close();
                    connection.Close();
                }
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                // The native code of the first ODBC error goes into the response, or 0 when the
                // exception carries no error entries.
                var err = 0;
                if (ex.Errors.Count > 0)
                {
                    err = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            return json;
        }

        /// <summary>
        /// Lists code, type, format and last update for every even-format row across all codes.
        /// Image data is not selected.
        /// </summary>
        [HttpGet]
        [Route("api/image/getlist")]
        public FacileJson<ImageListJson> GetImageList()
        {
            FacileJson<ImageListJson> json = new FacileJson<ImageListJson>();
            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    connection.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = connection,
                        CommandText = DbUtils.QueryAdapt(@"SELECT img_codice, img_tipo, img_formato, IFNULL(img_last_update,'1900-01-01 00:00:00') AS img_last_update 
FROM admin.artimag2 WHERE MOD(img_formato, 2) = 0 ORDER BY img_formato, img_codice")
                    };
                    cmd.Parameters.Clear();
                    var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        ImageListJson item = new ImageListJson();
                        DbUtils.SqlRead(ref reader, ref item);
                        if (json.Data == null)
                        {
                            json.Data = new List<ImageListJson>();
                        }
                        json.Data.Add(item);
                        json.RecordsTotal++;
                    }
                    reader.Close();
                    connection.Close();
                }
            }
            catch (RsaException ex)
            {
                // Unlike GetThumbnails, the errors in this action carry plain message text, not an
                // RsaResponse. ODBC and general errors also append the stack trace.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex.Message);
            }
            catch (OdbcException ex)
            {
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex.Message + " " + ex.StackTrace);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex.Message + " " + ex.StackTrace);
            }
            // Data is still null only when the query returned no rows, which is answered with 404.
            if (json.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.NotFound, "Nessun record trovato");
            }
            return json;
        }

        /// <summary>
        /// Fetches a single row by exact format and code through ArtimagDb.Search, with the command
        /// starting as null. Any format is accepted, odd or even.
        /// </summary>
        [HttpGet]
        [Route("api/image/get/{formato}/{codice}")]
        public FacileJson<ArtimagDb> Get(int formato, string codice)
        {
            if (string.IsNullOrWhiteSpace(codice))
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            codice = codice.Trim();
            // Uses the same code normalization as GetThumbnails.
            var isnull = !(codice.StartsWith("_cli") && codice.EndsWith("_") && codice.Length == 15);
            if (codice.StartsWith("_for") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_ute") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_age") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_ope") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_cli") && codice.EndsWith("_")) isnull = false;
            if (isnull)
            {
                codice = codice.ToUpper();
            }

            FacileJson<ArtimagDb> json = new FacileJson<ArtimagDb>();
            try
            {
                ArtimagDb item = new ArtimagDb();
                OdbcCommand command = null;
                if (ArtimagDb.Search(ref command, formato, codice, ref item))
                {
                    if (json.Data == null)
                    {
                        json.Data = new List<ArtimagDb>();
                    }
                    json.Data.Add(item);
                    json.RecordsTotal++;
                }
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                var err = 0;
                if (ex.Errors.Count > 0)
                {
                    err = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            // RecordsTotal stays 0 only when Search found nothing. The 404 message includes the
            // format and code that were requested.
            if (json.RecordsTotal == 0)
            {
                throw CreateHttpResponseException(HttpStatusCode.NotFound, "Record non trovato"
                                                                               + " : " + formato + " " + codice);
            }
            return json;
        }

        /// <summary>
        /// Returns one row with its base64 image, shrunk when either side exceeds maxsize. The
        /// image is decoded from img_data, resized in memory and re-encoded in its original format.
        /// </summary>
        [HttpGet]
        [Route("api/image/getimage/{formato}/{codice}")]
        public FacileJson<ArtimagJson> GetImage(int formato, string codice)
        {
            var maxsize = 600;
            // This action has no blank-code check before Trim. After trimming, it applies the same
            // normalization as the other actions.
            codice = codice.Trim();
            var isnull = !(codice.StartsWith("_cli") && codice.EndsWith("_") && codice.Length == 15);
            if (codice.StartsWith("_for") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_ute") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_age") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_ope") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_cli") && codice.EndsWith("_")) isnull = false;
            if (isnull)
            {
                codice = codice.ToUpper();
            }

            FacileJson<ArtimagJson> json = new FacileJson<ArtimagJson>();
            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    connection.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = connection
                    };
                    ArtimagDb artimag = new ArtimagDb();
                    // Here Search receives a command already bound to the open connection, whereas
                    // Get passes a null command.
                    if (ArtimagDb.Search(ref cmd, formato, codice, ref artimag))
                    {
                        Image img = ArtimagDb.ByteArrayToImage(Convert.FromBase64String(artimag.img_data));
                        var width = img.Width;
                        var height = img.Height;
                        // Scaling uses the smaller of the two ratios, so both sides end up within
                        // maxsize and the aspect ratio is kept. For example, 1200x800 gives 0.5
                        // and 0.75, so 0.5 is used and the result is 600x400. A 500x500 image is
                        // returned unchanged.
                        if ((width > maxsize) || (height > maxsize))
                        {
                            var max = (double)maxsize / width;
                            var may = (double)maxsize / height;
                            var ratio = max < may ? max : may;
                            height = (int)(height * ratio);
                            width = (int)(width * ratio);
                            Bitmap other = ArtimagDb.ResizeImage(img, width, height);
                            // The resized bitmap is saved with the source image's RawFormat, so a
                            // PNG stays PNG and a JPEG stays JPEG.
                            artimag.img_data = Convert.ToBase64String(ArtimagDb.ImageToByteArray(other, img.RawFormat));
                        }
                        // img_data is set again after construction, so the JSON carries the
                        // possibly resized data.
                        ArtimagJson s = new ArtimagJson(artimag) { img_data = artimag.img_data };
                        if (json.Data == null)
                        {
                            json.Data = new List<ArtimagJson>();
                        }
                        json.Data.Add(s);
                        json.RecordsTotal++;
                    }
                    connection.Close();
                }
            }
            catch (RsaException ex)
            {
                // As in GetImageList, the error bodies here are plain strings, not RsaResponse
                // objects.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex.Message);
            }
            catch (OdbcException ex)
            {
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex.Message + " " + ex.StackTrace);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, ex.Message + " " + ex.StackTrace);
            }
            if (json.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.NotFound, "Nessun record trovato");
            }
            return json;
        }

        /// <summary>
        /// Accepts a multipart upload and stores each file as a new row for the code. Each file is
        /// first written to disk by the multipart provider, then read into memory, base64 encoded
        /// into img_data, and its temporary copy deleted. The response lists the rows read back
        /// after each insert.
        /// </summary>
        [HttpPost]
        [Route("api/image/post/{codice}")]
        public async Task<FacileJson<ArtimagDb>> Post(string codice)
        {
            if (string.IsNullOrWhiteSpace(codice))
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            codice = codice.Trim();
            FacileJson<ArtimagDb> json = new FacileJson<ArtimagDb>();
            var isnull = !(codice.StartsWith("_cli") && codice.EndsWith("_") && codice.Length == 15);
            if (codice.StartsWith("_for") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_ute") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_age") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_ope") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_cli") && codice.EndsWith("_")) isnull = false;
            if (isnull)
            {
                codice = codice.ToUpper();
            }

            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    connection.Open();
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = connection
                    };
                    // Uploads are placed next to the executing assembly. When the directory name
                    // cannot be derived from its location, the site root from HostingEnvironment
                    // is used instead. Both the Uploads and Images folders are created if missing.
                    var root = Assembly.GetExecutingAssembly().Location;
                    root = Path.GetDirectoryName(root);
                    if (root != null)
                    {
                        root += "/Uploads";
                    }
                    else
                    {
                        root = HostingEnvironment.MapPath("/") + "/Uploads";
                    }
                    Directory.CreateDirectory(root);
                    root += "/Images";
                    Directory.CreateDirectory(root);
                    MultipartFormDataStreamProvider provider = new MultipartFormDataStreamProvider(root);
                    // The multipart body is fully read and all files are written to the Images
                    // folder before any database work starts.
                    await Request.Content.ReadAsMultipartAsync(provider);
                    // The query finds the highest even format already used by this code. COALESCE
                    // turns "no rows" into -2.
                    cmd.CommandText =
                        DbUtils.QueryAdapt("SELECT COALESCE(CAST(ABS(MAX(img_formato)) AS INT), -2) AS codice "
                         + "FROM admin.artimag2 WHERE img_codice = " + codice.SqlQuote()
                         + " AND Mod(img_formato, 2) = 0");
                    cmd.Parameters.Clear();
                    // The maximum is read once before the loop. Later files in the same request
                    // take their format from the row read back after the previous insert.
                    Int64 formato = Convert.ToInt64(cmd.ExecuteScalar());
                    // The step of 2 keeps new formats even: no images gives 0, only format 0 in
                    // use gives 2, and 4 becomes 6.
                    formato += 2;

                    foreach (MultipartFileData file in provider.FileData)
                    {
                        string fileName = file.Headers.ContentDisposition.FileName;
                        // Content-Disposition file names may arrive wrapped in double quotes. A
                        // leading and a trailing quote are stripped separately, so a name quoted
                        // on only one side is still cleaned.
                        if (fileName[0] == '\"')
                        {
                            fileName = fileName.Substring(1, fileName.Length - 1);
                        }
                        if (fileName[fileName.Length - 1] == '\"')
                        {
                            fileName = fileName.Substring(0, fileName.Length - 1);
                        }
                        string extension = Path.GetExtension(fileName);
                        ArtimagDb artimag = new ArtimagDb();
                        byte[] rawdata = File.ReadAllBytes(file.LocalFileName);
                        artimag.img_codice = codice;
                        // Extensions are compared in lower case, so .png and .PNG both give type
                        // 15. Any other extension, or none, gives 4.
                        artimag.img_tipo = (short)(string.Compare(extension.ToLower(), ".png", StringComparison.CurrentCulture) == 0 ? 15 : 4);
                        artimag.img_formato = (short)formato;
                        // img_file_data is set only when the part has a Last-Modified header, and
                        // it is converted to UTC.
                        if (file.Headers.LastModified != null)
                        {
                            artimag.img_file_data = file.Headers.LastModified.Value.UtcDateTime;
                        }
                        artimag.img_web_id = 0;
                        artimag.img_tab_col = 0;
                        artimag.img_cod_col = 0;
                        artimag.img_bytes_size = rawdata.Length;
                        artimag.img_last_web_update = null;
                        artimag.img_data = Convert.ToBase64String(rawdata);
                        // The temporary file is deleted once its bytes are in memory and before
                        // the insert, so a failed insert leaves no file behind.
                        File.Delete(file.LocalFileName);

                        Object? rel = null;
                        // The insert goes through DbUtils.SqlWrite with ArtimagDb.Write. The
                        // record is then read back at img_formato + 1. If that row is absent, an
                        // RsaException is raised and the request ends with a 500 carrying the
                        // not-found code.
                        DbUtils.SqlWrite(ArtimagDb.Write, DbMessage.DB_INSERT, ref artimag, ref rel, true);
                        if (!ArtimagDb.Search(ref cmd, artimag.img_formato + 1, artimag.img_codice, ref artimag))
                        {
                            throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                        }

                        // artimag.img_formato is now the odd thumbnail format, so the next file
                        // takes the even format after it. For example, an insert at 0 reads back 1
                        // and the next file gets 2.
                        formato = artimag.img_formato + 1;
                        if (json.Data == null)
                        {
                            json.Data = new List<ArtimagDb>();
                        }
                        json.Data.Add(artimag);
                        json.RecordsTotal++;
                    }
                    connection.Close();
                }
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                var err = 0;
                if (ex.Errors.Count > 0)
                {
                    err = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            return json;
        }

        /// <summary>
        /// Applies a list of SwapList entries to the rows of one code through ArtimagDb.Swap, then
        /// returns the code's current thumbnails.
        /// </summary>
        [HttpPut]
        [Route("api/image/swap/{codice}")]
        public FacileJson<ArtimagDb> Swap(string codice, [FromBody] FacileJson<SwapList> value)
        {
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            // RecordsTotal must equal the number of entries sent, otherwise the request is
            // rejected with 400 before anything is written.
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            if (string.IsNullOrWhiteSpace(codice))
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            codice = codice.Trim();
            var isnull = !(codice.StartsWith("_cli") && codice.EndsWith("_") && codice.Length == 15);
            if (codice.StartsWith("_for") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_ute") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_age") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_ope") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_cli") && codice.EndsWith("_")) isnull = false;
            if (isnull)
            {
                codice = codice.ToUpper();
            }
            FacileJson<ArtimagDb> json;
            try
            {
                IList<SwapList> val = value.Data;
                // SqlWrite is given the normalized code and the entry list by ref, with
                // ArtimagDb.Swap as the write routine.
                DbUtils.SqlWrite(ArtimagDb.Swap, DbMessage.DB_INSERT, ref codice, ref val);
                // GetThumbnails normalizes the code again. Since the code is already trimmed and
                // upper-cased where needed, this does not change it.
                json = GetThumbnails(codice);
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                var err = 0;
                if (ex.Errors.Count > 0)
                {
                    err = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            return json;
        }

        /// <summary>
        /// This action has no verb attribute. Web API's naming convention maps a method named
        /// Delete to the HTTP DELETE verb.
        /// </summary>
        [Route("api/image/delete/{formato}/{codice}")]
        public FacileJson<ArtimagDb> Delete(short formato, string codice)
        {
            if (string.IsNullOrWhiteSpace(codice))
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            codice = codice.Trim();
            var isnull = !(codice.StartsWith("_cli") && codice.EndsWith("_") && codice.Length == 15);
            if (codice.StartsWith("_for") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_ute") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_age") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_ope") && codice.EndsWith("_")) isnull = false;
            if (codice.StartsWith("_cli") && codice.EndsWith("_")) isnull = false;
            if (isnull)
            {
                codice = codice.ToUpper();
            }

            FacileJson<ArtimagDb> json;
            try
            {
                ArtimagDb item = new ArtimagDb();
                OdbcCommand command = null;
                // The row must exist at exactly this format, or the caller gets a 404. That
                // response passes through the HttpResponseException handler and is not turned into
                // a 500.
                if (!ArtimagDb.Search(ref command, formato, codice, ref item))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                Object? rel = null;
                // The deletion uses the row just loaded by Search. The response is then the code's
                // remaining thumbnails, which may be empty.
                DbUtils.SqlWrite(ArtimagDb.Write, DbMessage.DB_DELETE, ref item, ref rel);
                json = GetThumbnails(codice);
            }
            catch (RsaException ex)
            {
                RsaResponse response;
                // An RsaException carrying CancelErr is answered with 403 Forbidden. Any other
                // RsaException gives a 500 with the same response body.
                if (ex.ErrorCode == RsaException.CancelErr)
                {
                    response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, response);
                }
                response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                var err = 0;
                if (ex.Errors.Count > 0)
                {
                    err = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            return json;
        }
    }
}
