/*
 * Exposes HTTP endpoints over the admin.pnotaall table, whose rows hold file attachments keyed by
 * pat_codice and grouped by pat_pno. Reads open their own ODBC connection, run a parameterised
 * query and map each row through DbUtils.SqlRead. Writes hand a PNotaAllegatiDb to
 * DbUtils.SqlWrite together with PNotaAllegatiDb.Write and an insert, update or delete message.
 * Every action returns a FacileJson whose Data list and RecordsTotal grow together, one record per
 * row. Failures become HttpResponseException replies carrying an RsaResponse: 500 for unexpected
 * errors, while any status already chosen by an HttpResponseException is kept.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Results;
using System.IO;
using System.Reflection;
using System.Web.Http.Cors;
using Serilog;
using System.Data.Odbc;

using FacileWebApiService.Controller;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Cross-origin calls are accepted from any origin, with any header and any method; the three
    /// arguments are origins, headers and methods in that order.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class PNotaAllegatiController : RsaApiController
    {
        #region MET

        // NEXTVAL
        [HttpGet]
        public FacileJson<PNotaAllegatiDb> Blank()
        {
            // Proposes the next free key without inserting anything. The aggregate query always
            // yields exactly one row, so Data ends with one item: for an empty table COALESCE
            // turns the NULL maximum into 0 and the result is 1; with a highest key of 41 it is
            // 42.
            FacileJson<PNotaAllegatiDb> json = new FacileJson<PNotaAllegatiDb>();

            try
            {
                // Each action builds and disposes its own connection from connection string 0, so
                // nothing is shared between requests.
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    connection.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = connection;
                    // QueryAdapt receives the SQL text before it is executed; the same two zero
                    // arguments are used by every query in this controller.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(pat_codice),0) AS codice FROM admin.pnotaall", 0, 0);

                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        PNotaAllegatiDb m = new PNotaAllegatiDb
                        {
                            pat_codice = 1 + reader.GetInt32(reader.GetOrdinal("codice")),
                        };

                        if (json.Data == null) json.Data = new List<PNotaAllegatiDb>();
                        json.Data.Add(m);
                        json.RecordsTotal++;
                    }

                    reader.Close();
                    connection.Close();
                }
            }
            catch (RsaException e)
            {
                // RsaException carries its own error code and stack trace, and these are copied
                // into the response body sent with status 500.
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException e)
            {
                // Only the first ODBC error's native code is reported; with no entries in Errors
                // the code stays 0.
                int errCode = 0;
                if (e.Errors.Count > 0)
                    errCode = e.Errors[0].NativeError;

                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException he)
            {
                // This clause must stay above the general Exception clause, otherwise a BadRequest
                // or NotFound raised inside the try would be turned into a 500. Here the exception
                // is only logged and rethrown unchanged.
                Log.Error($"Generata HttpResponseException non gestita : {he.GetType().FullName}: {he.Message}\n{he.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is reported as GENERIC_EXCEPTION with code 0 and status 500.
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }

            return json;
        }


        /// <summary>
        /// Returns every attachment whose pat_pno equals numero, ordered by pat_codice. With
        /// partial true, the default when the second route segment is absent, only PartialFields
        /// are selected and SqlRead is given GetExcludeFields. With false, every column is read and
        /// null is passed instead.
        /// </summary>
        [HttpGet]
        [Route("api/pnotaallegati/get/{numero}")]
        [Route("api/pnotaallegati/get/{numero}/{partial}")]
        public FacileJson<PNotaAllegatiDb> Get(int numero, bool partial = true)
        {
            FacileJson<PNotaAllegatiDb> json = new FacileJson<PNotaAllegatiDb>();

            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    connection.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = connection;

                    // The ? marker is positional, as ODBC requires, so the parameter added below
                    // binds to it by position and not by its "numero" label.
                    if (partial) cmd.CommandText = DbUtils.QueryAdapt("SELECT " + PNotaAllegatiDb.PartialFields + " FROM admin.pnotaall WHERE pat_pno = ? ORDER BY  pat_codice", 0, 0);
                    else
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.pnotaall WHERE pat_pno = ? ORDER BY pat_codice", 0, 0);

                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("numero", OdbcType.Int).Value = numero;

                    // When no rows match, the loop adds nothing and the method still returns
                    // normally with RecordsTotal unchanged, rather than answering 404.
                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        PNotaAllegatiDb m = new PNotaAllegatiDb();
                        // The record is initialised before SqlRead fills it, so fields that are
                        // not read keep that initial state instead of whatever the constructor
                        // left.
                        DbUtils.Initialize(ref m);
                        DbUtils.SqlRead(ref reader, ref m, partial ? PNotaAllegatiDb.GetExcludeFields() : null);

                        if (json.Data == null) json.Data = new List<PNotaAllegatiDb>();
                        json.Data.Add(m);
                        json.RecordsTotal++;
                    }

                    reader.Close();
                    connection.Close();
                }
            }
            catch (RsaException e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException e)
            {
                int errCode = 0;
                if (e.Errors.Count > 0)
                    errCode = e.Errors[0].NativeError;

                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException he)
            {
                Log.Error($"Generata HttpResponseException non gestita : {he.GetType().FullName}: {he.Message}\n{he.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }

            return json;
        }


        /// <summary>
        /// Looks up a single attachment by its key pat_codice, using the same partial and full
        /// column choice as Get. An unknown key yields an empty result instead of a 404.
        /// </summary>
        [HttpGet]
        [Route("api/pnotaallegati/getbyid/{codice}")]
        [Route("api/pnotaallegati/getbyid/{codice}/{partial}")]
        public FacileJson<PNotaAllegatiDb> GetById(int codice, bool partial = true)
        {
            FacileJson<PNotaAllegatiDb> json = new FacileJson<PNotaAllegatiDb>();

            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    connection.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = connection;

                    // The WHERE clause compares against pat_codice, so at most the rows sharing
                    // that key are returned.
                    if (partial) cmd.CommandText = DbUtils.QueryAdapt("SELECT " + PNotaAllegatiDb.PartialFields + " FROM admin.pnotaall WHERE pat_codice = ?", 0, 0);
                    else
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.pnotaall WHERE pat_codice = ?", 0, 0);

                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("codice", OdbcType.Int).Value = codice;

                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        PNotaAllegatiDb m = new PNotaAllegatiDb();
                        DbUtils.Initialize(ref m);
                        DbUtils.SqlRead(ref reader, ref m, partial ? PNotaAllegatiDb.GetExcludeFields() : null);

                        if (json.Data == null) json.Data = new List<PNotaAllegatiDb>();
                        json.Data.Add(m);
                        json.RecordsTotal++;
                    }

                    reader.Close();
                    connection.Close();
                }
            }
            catch (RsaException e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException e)
            {
                int errCode = 0;
                if (e.Errors.Count > 0)
                    errCode = e.Errors[0].NativeError;

                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException he)
            {
                Log.Error($"Generata HttpResponseException non gestita : {he.GetType().FullName}: {he.Message}\n{he.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }

            return json;
        }

        // nel body ci sono i file
        [HttpPost]
        [Route("api/pnotaallegati/post/{num}")]
        public async Task<FacileJson<PNotaAllegatiDb>> Post(int num)
        {
            // Stores each file of a multipart/form-data body as a new attachment row linked to
            // num. A num of 0 is rejected before the try block, so that BadRequest is neither
            // logged nor wrapped in an RsaResponse.
            if (num == 0)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Invalid input value");

            FacileJson<PNotaAllegatiDb> json = new FacileJson<PNotaAllegatiDb>();

            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    connection.Open();

                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = connection;

                    // Uploaded parts are first written to an Uploads/PNotaAllegati folder beside
                    // the executing assembly. If no directory can be derived from the assembly
                    // location, the folder goes under the web root as mapped by MapPath.
                    string root = Assembly.GetExecutingAssembly().Location;
                    root = Path.GetDirectoryName(root);
                    if (root != null) root += "/Uploads";
                    else root = System.Web.Hosting.HostingEnvironment.MapPath("/") + "/Uploads";
                    // CreateDirectory does nothing when the folder already exists, so it is safe
                    // to call on every request.
                    Directory.CreateDirectory(root);

                    root += "/PNotaAllegati";
                    Directory.CreateDirectory(root);

                    // The provider writes every file part to a temporary file under root.
                    // ReadAsMultipartAsync must complete before FileData is enumerated, since the
                    // list is filled while the body is read.
                    var provider = new MultipartFormDataStreamProvider(root);
                    await Request.Content.ReadAsMultipartAsync(provider);

                    // The current highest key is read once, on this connection, after the upload.
                    // Keys for the new rows are then counted up from it locally instead of
                    // querying again for each file.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(pat_codice),0) AS codice FROM admin.pnotaall", 0, 0);
                    long nextval = Convert.ToInt64(cmd.ExecuteScalar());

                    // get all files
                    foreach (MultipartFileData file in provider.FileData)
                    {
                        // The Content-Disposition file name usually arrives quoted. The two checks
                        // strip one leading and one trailing quote: "\"a.pdf\"" (7 chars) becomes
                        // "a.pdf\"" after the first and "a.pdf" after the second.
                        string fileName = file.Headers.ContentDisposition.FileName;
                        if (fileName[0] == '"') fileName = fileName.Substring(1, fileName.Length - 1);
                        if (fileName[fileName.Length - 1] == '"') fileName = fileName.Substring(0, fileName.Length - 1);

                        PNotaAllegatiDb m = new PNotaAllegatiDb();
                        // Keys are consecutive across the files of one request: with a current
                        // maximum of 7, three files receive 8, 9 and 10.
                        m.pat_codice = (int)nextval + 1;
                        m.pat_pno = num;

                        m.pat_desc = "";
                        m.pat_fname = fileName;
                        m.pat_created_at = DateTime.Now;

                        // The whole file is loaded into pat_data and its length is recorded. The
                        // temporary copy is then deleted, so the bytes are held only in the record
                        // that is passed to SqlWrite.
                        m.pat_data = File.ReadAllBytes(file.LocalFileName);
                        m.pat_bytes_size = m.pat_data.Length;
                        File.Delete(file.LocalFileName);

                        object data = null;
                        // The record is passed by ref, so SqlWrite can change it. The returned
                        // record is what goes into the response.
                        DbUtils.SqlWrite(PNotaAllegatiDb.Write, DbMessage.DB_INSERT, ref m, ref data, true);

                        // The next key is taken from the record as it stands after the insert, so
                        // it follows whatever key SqlWrite left in pat_codice.
                        nextval = m.pat_codice;

                        if (json.Data == null) json.Data = new List<PNotaAllegatiDb>();
                        json.Data.Add(m);
                        json.RecordsTotal++;
                    }

                    connection.Close();
                }
            }
            catch (RsaException e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException e)
            {
                int errCode = 0;
                if (e.Errors.Count > 0)
                    errCode = e.Errors[0].NativeError;

                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException he)
            {
                Log.Error($"Generata HttpResponseException non gestita : {he.GetType().FullName}: {he.Message}\n{he.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }

            return json;
        }

        /// <summary>
        /// Replaces one attachment with the record sent in the body. The body must be non-null,
        /// have non-null Data, a Data count equal to RecordsTotal, and exactly one record. These
        /// checks run outside the try, so their BadRequest replies are not logged.
        /// </summary>
        [HttpPut]
        [Route("api/pnotaallegati/put/{codice}/{partial}")]
        public FacileJson<PNotaAllegatiDb> Put(int codice, bool partial, [FromBody]FacileJson<PNotaAllegatiDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            FacileJson<PNotaAllegatiDb> json = new FacileJson<PNotaAllegatiDb>();

            try
            {
                // The key in the body must match the route key, so one URL cannot be used to write
                // a different record. This BadRequest passes through the HttpResponseException
                // clause, which logs it and rethrows it unchanged.
                var m = value.Data[0];
                if (m.pat_codice != codice)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice risorsa non corrisponde al codice dei dati");

                object data = null;

                // The route's partial flag is passed straight to SqlWrite as its last argument.
                DbUtils.SqlWrite(PNotaAllegatiDb.Write, DbMessage.DB_UPDATE, ref m, ref data, partial);

                if (json.Data == null) json.Data = new List<PNotaAllegatiDb>();
                json.Data.Add(m);
                json.RecordsTotal++;
            }
            catch (RsaException e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException e)
            {
                int errCode = 0;
                if (e.Errors.Count > 0)
                    errCode = e.Errors[0].NativeError;

                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException he)
            {
                Log.Error($"Generata HttpResponseException non gestita : {he.GetType().FullName}: {he.Message}\n{he.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }

            return json;
        }


        /// <summary>
        /// Updates one attachment from a generic body. The stored row is loaded first, and
        /// DbUtils.MapField then receives that row together with the first body item. The body
        /// passes the same shape checks as Put.
        /// </summary>
        [HttpPatch]
        [Route("api/pnotaallegati/patch/{codice}/{partial}")]
        public FacileJson<PNotaAllegatiDb> Patch(int codice, bool partial, [FromBody]GenericJson value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            FacileJson<PNotaAllegatiDb> json = new FacileJson<PNotaAllegatiDb>();

            try
            {
                // Presi i dati della risorsa da modificare sul DB
                PNotaAllegatiDb m = new PNotaAllegatiDb();
                OdbcCommand cmd = null;
                // A failed Search becomes a 404. It is raised inside the try, so it is logged by
                // the HttpResponseException clause and then rethrown as 404.
                if (!PNotaAllegatiDb.Search(ref cmd, codice, ref m, true, writeLock:false))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                DbUtils.MapField(ref m, value.Data[0]);
                // The key check runs after MapField. It compares pat_codice as it stands once the
                // body values have been applied to the loaded row.
                if (m.pat_codice != codice)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice risorsa non corrisponde al codice dei dati");

                object data = null;

                DbUtils.SqlWrite(PNotaAllegatiDb.Write, DbMessage.DB_UPDATE, ref m, ref data, partial);

                if (json.Data == null) json.Data = new List<PNotaAllegatiDb>();
                json.Data.Add(m);
                json.RecordsTotal++;
            }
            catch (RsaException e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException e)
            {
                int errCode = 0;
                if (e.Errors.Count > 0)
                    errCode = e.Errors[0].NativeError;

                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException he)
            {
                Log.Error($"Generata HttpResponseException non gestita : {he.GetType().FullName}: {he.Message}\n{he.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }

            return json;
        }


        /// <summary>
        /// No verb attribute is present; Web API's naming convention maps a method called Delete to
        /// HTTP DELETE. A void return gives an empty success reply.
        /// </summary>
        [Route("api/pnotaallegati/delete/{codice}")]
        public void Delete(int codice)
        {
            try
            {
                // Presi i dati della risorsa da modificare sul DB
                PNotaAllegatiDb m = new PNotaAllegatiDb();
                OdbcCommand cmd = null;
                // The row is loaded before deletion, so an unknown key answers 404 instead of
                // reaching SqlWrite.
                if (!PNotaAllegatiDb.Search(ref cmd, codice, ref m, true, writeLock: false))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                object data = null;
                DbUtils.SqlWrite(PNotaAllegatiDb.Write, DbMessage.DB_DELETE, ref m, ref data, false);
            }
            catch (RsaException ce)
            {
                // An RsaException whose ErrorCode equals RsaException.CancelErr is answered with
                // 403 Forbidden. Every other RsaException still gives 500. This split exists only
                // in Delete.
                if (ce.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse pres = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ce.GetError(), ce.Message, ce.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, pres);
                }

                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ce.GetError(), ce.Message, ce.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException e)
            {
                // ODBC failures during the search or the delete are reported like everywhere else:
                // the first native error code, or 0, with status 500.
                int errCode = 0;
                if (e.Errors.Count > 0)
                    errCode = e.Errors[0].NativeError;

                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException he)
            {
                // NotFound raised above is logged here and keeps its 404 status, because it is
                // rethrown instead of being wrapped as a generic error.
                Log.Error($"Generata HttpResponseException non gestita : {he.GetType().FullName}: {he.Message}\n{he.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                // The general clause comes last, so it only sees exceptions that none of the more
                // specific clauses above have handled.
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        #endregion
    }
}
