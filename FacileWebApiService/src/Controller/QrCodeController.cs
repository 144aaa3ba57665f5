/*
 * Exposes three HTTP endpoints over a per-article folder tree rooted at the QrCodePath startup
 * option. GetJoinedList validates the article code, reads the matching rows through ODBC, and
 * fills each row in the same order: first web notes, then images, then a listing of the code's
 * folder built with the recursive helper GetDirEntry. Download takes paths the client got from
 * that listing and returns those files as base64, but only for paths that resolve under the root.
 * UploadFile writes multipart parts into a subfolder that must also stay under that root. Failures
 * come back to the client as HttpResponseException results.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.ViewModel;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
    // Codice per gestire i files legati alle merci in magazzino
    // -=-=-=-=- NON DELEGARE LA GESTIONE DELLE RICHIESTE AL CLIENT CON I JSON -=-=-=-=-
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class QrCodeController : RsaApiController
    {
        /// <summary>
        /// Recursively appends one entry per subdirectory and one per file of path to dir, with all
        /// subdirectories before any file; each folder's own contents go into its child_list, so
        /// recursion goes as deep as the tree and relies on child_list accepting entries.
        /// </summary>
        private void GetDirEntry( List<RsaFileInfo> dir, string path)
        {
            string[] subdirectoryEntries = Directory.GetDirectories( path);
            string[] filesEntries = Directory.GetFiles( path);

            // Ciclo delle sottodirectory
            foreach (string subdir in subdirectoryEntries)
            {
                // FileInfo is built on a folder path here, so DirectoryName is the containing
                // folder and Name is the folder's own name; file_size is left unset for folders.
                FileInfo fi = new FileInfo( subdir);
                RsaFileInfo file = new RsaFileInfo();

                file.dir = fi.DirectoryName;
                file.parent_dir = fi.Directory?.Parent?.FullName;
                file.file_name = fi.Name;
                file.file_path = fi.FullName;
                file.file_ext = fi.Extension;
                file.file_date = fi.LastWriteTime;
                file.isFile = false;

                // Riempiamo la lista dei file della sottodirectory
                GetDirEntry( file.child_list, file.file_path);
                dir.Add( file);
            }

            // Manda nelle liste le info dei file
            foreach (string fileName in filesEntries)
            {
                FileInfo fi = new FileInfo( fileName);
                RsaFileInfo file = new RsaFileInfo();

                file.dir = fi.DirectoryName;
                file.parent_dir = fi.Directory?.Parent?.FullName;
                file.file_name = fi.Name;
                file.file_path = fi.FullName;
                file.file_ext = fi.Extension;
                file.file_date = fi.LastWriteTime;
                file.file_size = fi.Length;
                file.isFile = true;
                dir.Add( file);
            }
        }

        /// <summary>
        /// Returns the article rows for codice, each enriched with web notes, images and a folder
        /// listing; with no matching rows Data stays null, RecordsTotal is never incremented, and
        /// every later section is skipped.
        /// </summary>
        [HttpGet]
        [Route( "api/qrcode/get")]
        public FacileJson<QrCode> GetJoinedList( string codice = "", string matricola = "")
        {
            if (string.IsNullOrWhiteSpace( codice))
            {
                // Thrown before the try block, so this 400 reaches the client directly instead of
                // going through the catch clauses below.
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value");
            }

            // Both inputs are upper-cased once here; later steps compare folder names and
            // matricola in upper case.
            codice = codice.Trim().ToUpper();
            matricola = matricola.Trim().ToUpper();

            try
            {
                using (OdbcConnection myConnection = new OdbcConnection( DbUtils.GetConnectionString()))
                {
                    myConnection.Open();

                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = myConnection
                    };

                    QrCode qrp = new QrCode();

                    FacileJson<QrCode> json = new FacileJson<QrCode>();
                    // The "?" is a positional ODBC placeholder: the value is bound by the order in
                    // which parameters are added, not by the name given to AddWithValue.
                    string sql = ArtAnagDb.GetJoinQuery() + " WHERE ana_codice = ?";

                    cmd.CommandText = DbUtils.QueryAdapt( sql);
                    cmd.Parameters.Clear();
                    cmd.Parameters.AddWithValue( "ana_codice", codice.Trim());

                    OdbcDataReader reader = cmd.ExecuteReader();

                    // One QrCode per result row; matricola is copied from the request, not read
                    // from the database.
                    while (reader.Read())
                    {
                        qrp = new QrCode();
                        ArtAnagDb qrs = new ArtAnagDb();
                        DbUtils.SqlRead( ref reader, ref qrs);

                        qrp.ana_codice = qrs.ana_codice;
                        qrp.ana_desc1 = qrs.ana_desc1;
                        qrp.ana_desc2 = qrs.ana_desc2;
                        qrp.matricola = matricola;
                        qrp.img_data = qrs.img_data;

                        if (json.Data == null)
                        {
                            json.Data = new List<QrCode>();
                        }

                        json.Data.Add( qrp);
                        json.RecordsTotal++;
                    }

                    // Closing the reader frees cmd and the connection for the note searches below,
                    // which reuse the same command object.
                    reader.Close();

                    // Sezione Dati web
                    if (json.Data != null)
                    {
                        ArtNoteDb artTitle;
                        ArtNoteDb artNota;

                        foreach (QrCode qrNote in json.Data)
                        {
                            artTitle = new ArtNoteDb();
                            artNota = new ArtNoteDb();

                            // Looks up two note types for the request code, the brief web note as
                            // the title and the extended one as the description; the fresh
                            // ArtNoteDb instances are filled by reference.
                            ArtNoteDb.Search( ref cmd, (short)NoteTipo.TIPO_ARTNOTA_WEB_BREVE, codice, "", ref artTitle, false);
                            ArtNoteDb.Search( ref cmd, (short)NoteTipo.TIPO_ARTNOTA_WEB_ESTESA, codice, "", ref artNota, false);

                            qrNote.web_title = artTitle.txa_rtf;
                            qrNote.web_desc = artNota.txa_rtf;
                        }
                    }

                    // Immagini

                    sql =
                        "SELECT * FROM admin.artimag2 WHERE img_codice = ?"
                        + " AND img_formato  IN (1,3,5,7,9,11,13,15)"
                        + " ORDER BY img_formato";


                    // The image query takes only odd img_formato values from 1 to 15 and sorts
                    // them, so each img_list is in ascending format order; the list stays null
                    // when no image row matches.
                    if (json.Data != null)
                    {
                        foreach (var qrp2 in json.Data)
                        {
                            cmd.CommandText = DbUtils.QueryAdapt( sql);
                            cmd.Parameters.Clear();
                            cmd.Parameters.AddWithValue( "img_codice", codice);

                            // Each pass reopens a reader on the shared cmd, and it is closed
                            // before the next pass or the folder scan.
                            reader = cmd.ExecuteReader();

                            while (reader.Read())
                            {
                                ArtimagDb qrimg = new ArtimagDb();
                                DbUtils.SqlRead( ref reader, ref qrimg);

                                if (qrp2.img_list == null)
                                {
                                    qrp2.img_list = new List<ArtimagDb>();
                                }

                                qrp2.img_list.Add( qrimg);
                            }

                            reader.Close();
                        }

                        // File aggiuntivi
                        string dbDir = DbUtils.GetStartupOptions().QrCodePath.Trim();

                        // A blank QrCodePath turns off the file listing entirely; every item then
                        // keeps files_list untouched.
                        if (!string.IsNullOrWhiteSpace( dbDir))
                        {
                            foreach (var qr in json.Data)
                            {
                                // The folder is QrCodePath + "\" + upper-cased code, e.g. "D:\qr"
                                // and "ab12 " give "D:\qr\AB12"; when it does not exist that item
                                // gets no file entries.
                                if (!Directory.Exists( dbDir + "\\" + codice.Trim().ToUpper()))
                                {
                                    continue;
                                }

                                // Only the top level is read here; subfolders are expanded with
                                // GetDirEntry according to the matricola rule below.
                                string[] subDirEntries = Directory.GetDirectories( (dbDir + "\\" + codice.Trim().ToUpper()));
                                string[] filesEntries = Directory.GetFiles( dbDir + "\\" + codice.Trim().ToUpper());

                                // Ciclo delle sottodirectory
                                foreach (string subdir in subDirEntries)
                                {
                                    RsaFileInfo file = new RsaFileInfo();

                                    FileInfo fi = new FileInfo( subdir);

                                    file.dir = fi.DirectoryName;
                                    file.parent_dir = fi.Directory?.Parent?.FullName;
                                    file.file_name = fi.Name;
                                    file.file_path = fi.FullName;
                                    file.file_ext = fi.Extension;
                                    file.file_date = fi.LastWriteTime;
                                    file.isFile = false;

                                    // Riempiamo la lista dell file in gerarchia, solo
                                    // se il nome della sottocartella non inizia per
                                    // MATRICOLA - 

                                    if (file.file_name.ToUpper().StartsWith( "MATRICOLA - "))
                                    {
                                        // Riempimento del file della matricola possibile solo se
                                        // la stessa matricola è stata passata

                                        if (!string.IsNullOrWhiteSpace( matricola))
                                        {
                                            // The whole folder name, prefix included, must equal
                                            // the passed matricola: with matricola "matricola -
                                            // 123", folder "Matricola - 123" upper-cases to the
                                            // same text and is expanded, while "MATRICOLA - 456"
                                            // is still listed but with no children.
                                            if (string.Compare( file.file_name.ToUpper(), matricola.Trim().ToUpper()) == 0)
                                            {
                                                GetDirEntry( file.child_list, file.file_path);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Folders without the prefix are always expanded in full.
                                        GetDirEntry( file.child_list, file.file_path);
                                    }

                                    // Mettiamo il subdirectory
                                    qr.files_list.Add( file);
                                }

                                // Manda nelle liste le info dei file
                                foreach (string fileName in filesEntries)
                                {
                                    // Top-level files of the code folder follow all subfolders, in
                                    // the same order GetDirEntry uses.
                                    FileInfo fi = new FileInfo( fileName);
                                    RsaFileInfo file = new RsaFileInfo();

                                    file.dir = fi.DirectoryName;
                                    file.parent_dir = fi.Directory?.Parent?.FullName;
                                    file.file_name = fi.Name;
                                    file.file_path = fi.FullName;
                                    file.file_ext = fi.Extension;
                                    file.file_date = fi.LastWriteTime;
                                    file.isFile = true;
                                    file.file_size = fi.Length;

                                    qr.files_list.Add( file);
                                }
                            }
                        }
                    }

                    myConnection.Close();

                    return json;
                }
            }
            catch (RsaException ex)
            {
                // The RsaException's own error code and stack text are passed into the response
                // body, with a 500 status.
                RsaResponse resp = new RsaResponse(
                    ExceptionsType.RSA_EXCEPTION,
                    ex.GetError(),
                    ex.Message,
                    ex.GetStackTrace(),
                    null,
                    null,
                    null);

                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                // The native error of the first ODBC error is reported, or 0 when the exception
                // carries none.
                int retCode = 0;

                if (ex.Errors.Count > 0)
                {
                    retCode = ex.Errors[0].NativeError;
                }

                RsaResponse resp = new RsaResponse(
                    ExceptionsType.ODBC_EXCEPTION,
                    retCode,
                    ex.Message,
                    ex.StackTrace,
                    null,
                    null,
                    null);
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                // HttpResponseException instances raised inside the try are logged and rethrown as
                // they are, so their status code is kept rather than turned into a 500.
                Serilog.Log.Error( "Generata HttpResponseException non gestita : "
                    + ex.GetType().FullName + ": "
                    + ex.Message + "\n"
                    + ex.StackTrace + "\n\n");

                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including file-system errors from the folder scan, is
                // reported as a 500 with error code 0.
                RsaResponse resp = new RsaResponse(
                    ExceptionsType.RSA_EXCEPTION,
                    0,
                    ex.Message,
                    ex.StackTrace,
                    null,
                    null,
                    null);

                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp);
            }
        }


        // *************** DOWNLOAD FILES ******************

        [HttpPost]
        [Route( "api/qrcode/download")]
        // Restituisce al client i file richiesti codificati in base64
        public FacileJson<FileDownload> Download( [FromBody] FacileJson<RsaDownloadRequest> value)
        {
            // Three checks give a 400: a missing body, a missing Data list, or a RecordsTotal that
            // differs from the number of entries sent, e.g. two paths with RecordsTotal 3.
            if (value == null)
            {
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value");
            }
            else if (value.Data == null)
            {
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value");
            }
            else if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            try
            {

                // Data stays null and RecordsTotal unchanged when no requested path qualifies.
                FacileJson<FileDownload> json = new FacileJson<FileDownload>();

                // Builds the root prefix with exactly one trailing separator: " D:\qr\ " becomes
                // "D:\qr\", so "D:\qr2\a.pdf" fails the prefix test below while "D:\qr\A1\a.pdf"
                // passes.
                string rootDir = Path.GetFullPath( DbUtils.GetStartupOptions().QrCodePath.Trim()).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;

                foreach (RsaDownloadRequest dwl in value.Data)
                {
                    // A path is served only if it exists and its full, normalized form starts with
                    // the root, compared case-insensitively; any other path is skipped without an
                    // error, so the reply can hold fewer records than were asked for.
                    if (File.Exists( dwl.path.Trim()) && Path.GetFullPath( dwl.path.Trim()).StartsWith( rootDir, StringComparison.OrdinalIgnoreCase))
                    {
                        FileDownload fd = new FileDownload();
                        fd.file_name = Path.GetFileName( dwl.path.Trim());
                        // The whole file is read into memory and base64 grows it by a third, e.g.
                        // 3 bytes become 4 characters.
                        fd.file_data = Convert.ToBase64String( File.ReadAllBytes( dwl.path.Trim())); ;

                        if (json.Data == null)
                        {
                            json.Data = new List<FileDownload>();
                        }

                        json.Data.Add( fd);
                        json.RecordsTotal++;
                    }
                }

                return json;

            }
            catch (RsaException ex)
            {
                // Unlike GetJoinedList, errors here return plain message text instead of an
                // RsaResponse.
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, ex.Message);
            }
            catch (OdbcException ex)
            {
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, ex.Message + " " + ex.StackTrace);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error( "Generata HttpResponseException non gestita : "
                    + ex.GetType().FullName + ": "
                    + ex.Message + "\n"
                    + ex.StackTrace + "\n\n");

                // A rethrown HttpResponseException keeps its original status.
                throw;
            }
            catch (Exception ex)
            {
                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, ex.Message + " " + ex.StackTrace);
            }
        }


        // *************** UPLOAD FILES ******************

        // Carica un file multiple
        [HttpPost]
        [Route( "api/qrcode/upload/{dir}/{filename}")]
        public async Task<HttpResponseMessage> UploadFile( string dir)
        {
            // Only the dir route value is checked; a blank one gives a 400 before anything touches
            // the disk.
            if (string.IsNullOrWhiteSpace( dir))
            {
                throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Invalid input value");
            }

            try
            {
                // Calcola il path assoluto dove mettere il file
                string upload_path = DbUtils.GetStartupOptions().QrCodePath.Trim() + "/" + dir.Trim();

                // La cartella deve restare sotto QrCodePath
                string rootDir = Path.GetFullPath( DbUtils.GetStartupOptions().QrCodePath.Trim()).TrimEnd( Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // A "/" is appended before normalizing so the path ends with a separator like
                // rootDir: on Windows, dir "A1/sub" gives "D:\qr\A1\sub\" and passes, while ".."
                // gives "D:\" and is refused.
                if (!Path.GetFullPath( upload_path + "/").StartsWith( rootDir, StringComparison.OrdinalIgnoreCase))
                {
                    // Raised inside the try, so the catch below turns this refusal into a 500
                    // carrying the message.
                    throw new RsaException( "Invalid input value");
                }

                // Crea tutta la struttura del percorso (se non c'è)

                Directory.CreateDirectory( upload_path);

                // Legge il file multi(uno solo) nella lista dei file
                var provider = new MultipartFormDataStreamProvider( upload_path);
                // The provider stores every multipart file part under upload_path with its own
                // local name; the loop then renames each one.
                await Request.Content.ReadAsMultipartAsync( provider);

                // Itera il file multiplo per spostarlo nella giusta collocazione
                foreach (var file in provider.FileData)
                {
                    // The name comes from the part's Content-Disposition header; an empty name
                    // makes the index checks below throw, and the catch answers 500.
                    string fileName = file.Headers.ContentDisposition.FileName;

                    // Il nome del file può arrivare
                    // tra virgolette, bisogna toglierle
                    if (fileName[0] == '\"')
                    {
                        // Substring(1, Length - 1) keeps everything after the first character, so
                        // "\"a.pdf\"" becomes "a.pdf\"" and the next check removes the closing
                        // quote.
                        fileName = fileName.Substring( 1, fileName.Length - 1);
                    }

                    if (fileName[fileName.Length - 1] == '\"')
                    {
                        fileName = fileName.Substring( 0, fileName.Length - 1);
                    }

                    // Keeps only the last path segment, so a name like "..\x.txt" is stored as
                    // "x.txt" inside upload_path.
                    fileName = Path.GetFileName( fileName);

                    // Cancella il file se c'è e lo sposta nella sua posizione definitiva
                    string path = upload_path + "/" + fileName;

                    // File.Move fails when the target exists, so any earlier file with the same
                    // name is deleted first; File.Delete does nothing when the file is missing.
                    File.Delete( path);
                    File.Move( file.LocalFileName, path);
                }
            }
            catch (Exception ex)
            {
                // Every failure in this method, including the root-check refusal, becomes a 500
                // with error code 0.
                RsaResponse resp = new RsaResponse(
                    ExceptionsType.RSA_EXCEPTION,
                    0,
                    ex.Message,
                    ex.StackTrace,
                    null,
                    null,
                    null);

                throw CreateHttpResponseException( HttpStatusCode.InternalServerError, resp);
            }
            // Success returns an empty 200 with no listing of the stored files.
            return new HttpResponseMessage( HttpStatusCode.OK);
        }
    }
}
