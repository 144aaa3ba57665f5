/*
 * Exposes the admin.box table over HTTP as a create, read, update and delete resource. Rows travel
 * in FacileJson<BoxDb> envelopes: on input, RecordsTotal must equal the Data count, and on output
 * it is incremented once per returned row. The list and last-box reads open their own ODBC
 * connection and map each row with DbUtils.Initialize and then DbUtils.SqlRead. Single-row reads,
 * updates and deletes go through BoxDb.Search and DbUtils.SqlWrite with BoxDb.Write, and each
 * write is followed by a re-read so the response shows the stored row. Each action except Blank
 * converts RSA, ODBC and other exceptions into 500 responses carrying an RsaResponse, while
 * HttpResponseException is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Allows cross-origin calls from any origin with any header, for the GET, POST, PUT and DELETE
    /// methods listed here.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "GET,POST,PUT,DELETE")]
    public class BoxController : RsaApiController
    {
        /// <summary>
        /// This lock is static, so it is shared by every controller instance in the process. Only
        /// Post takes it, which makes its read-max-then-insert sequence for box_codice run one
        /// request at a time within this process.
        /// </summary>
        private static readonly object BoxCodeLock = new object();
        [HttpGet]
        public FacileJson<BoxDb> Blank()
        {
            // Builds a one-item envelope holding a newly constructed BoxDb without touching the
            // database. Unlike the read paths, it does not call DbUtils.Initialize on the item.
            // RecordsTotal is set to 1 so it matches the single Data entry.
            var result = new FacileJson<BoxDb>();
            var src = new BoxDb();
            if (result.Data == null)
                result.Data = new List<BoxDb>();
            result.Data.Add(src);
            result.RecordsTotal = 1;
            return result;
        }
        /// <summary>
        /// Returns every box row whose box_codice is greater than zero, so rows with a zero or
        /// negative code are excluded.
        /// </summary>
        public FacileJson<BoxDb> Get()
        {
            var result = new FacileJson<BoxDb>();
            try
            {
                using (var cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    var cmd = new OdbcCommand
                        {
                            Connection = cn,
                            CommandText = "SELECT * FROM admin.box WHERE box_codice > 0"
                        };
                    // Rows are streamed one at a time. Data is created only when the first row
                    // arrives, so an empty result leaves Data as the constructor set it and
                    // RecordsTotal at its initial value.
                    var rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        // Each row gets a fresh BoxDb so returned items never share state.
                        // Initialize runs before SqlRead, so columns the reader does not fill keep
                        // initialized values.
                        var src = new BoxDb();
                        DbUtils.Initialize(ref src);
                        DbUtils.SqlRead(ref rdr, ref src);
                        if (result.Data == null)
                            result.Data = new List<BoxDb>();
                        result.Data.Add(src);
                        result.RecordsTotal++;
                    }
                    // The reader is closed before the connection, and the using block disposes the
                    // connection even if an exception skips these calls.
                    rdr.Close();
                    cn.Close();
                }
            }
            catch (RsaException ex)
            {
                // RsaException supplies its own error code and stack trace through GetError and
                // GetStackTrace, and these are packed into the 500 response body.
                var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException ex)
            {
                // Uses the NativeError of the first ODBC error as the code, or 0 when the
                // exception carries no error entries.
                var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, ex.Errors.Count > 0 ? ex.Errors[0].NativeError : 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException ex)
            {
                // An HttpResponseException already describes the HTTP outcome, so it is only
                // logged and rethrown unchanged instead of being wrapped as a 500.
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is reported with code 0 and the GENERIC_EXCEPTION type.
                var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            return result;
        }
        /// <summary>
        /// Returns the box with the highest box_box for a given document type and number, matching
        /// rows whose year is either the requested year or 0.
        /// </summary>
        [HttpGet]
        [Route("api/box/getlastbox/{anno}/{tipo}/{nDoc}")]
        public FacileJson<BoxDb> GetLastBox(int anno, short tipo, int nDoc)
        {
            var result = new FacileJson<BoxDb>();
            // A year of 0 in the route is replaced by the dit_anno value from
            // DbUtils.GetImpoOptions. For example, /api/box/getlastbox/0/3/15 searches with that
            // configured year, type 3 and document 15.
            if (anno == 0)
                anno = DbUtils.GetImpoOptions().dit_anno;
            try
            {
                using (var cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    // TOP 1 with ORDER BY box_box DESC limits the result to at most one row, so
                    // the loop below adds zero or one item. The query text passes through
                    // DbUtils.QueryAdapt before it runs.
                    OdbcCommand cmd = new OdbcCommand
                        {
                            Connection = cn,
                            CommandText = DbUtils.QueryAdapt("SELECT TOP 1 * FROM admin.box WHERE box_anno IN (0, ?) AND box_tipo = ? AND box_n_doc = ? ORDER BY box_box DESC")
                        };
                    // ODBC binds ? placeholders by position, not by name, so these three
                    // parameters must be added in the order year, type, document number to match
                    // the query.
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
                    cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tipo;
                    cmd.Parameters.Add("@tipo", OdbcType.Int).Value = nDoc;
                    var rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        var src = new BoxDb();
                        DbUtils.Initialize(ref src);
                        DbUtils.SqlRead(ref rdr, ref src);
                        if (result.Data == null)
                            result.Data = new List<BoxDb>();
                        result.Data.Add(src);
                        result.RecordsTotal++;
                    }
                    rdr.Close();
                    cn.Close();
                }
            }
            catch (RsaException ex)
            {
                var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException ex)
            {
                var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, ex.Errors.Count > 0 ? ex.Errors[0].NativeError : 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            return result;
        }
        // GET api/Box/5
        public FacileJson<BoxDb> Get(int id)
        {
            // Looks up a single box by box_codice. When BoxDb.Search finds nothing, an empty
            // envelope is returned rather than a 404, unlike Put, Patch and Delete.
            var result = new FacileJson<BoxDb>();
            try
            {
                var src = new BoxDb();
                OdbcCommand cmd = null;
                if (BoxDb.Search(ref cmd, id, ref src))
                {
                    if (result.Data == null)
                        result.Data = new List<BoxDb>();
                    result.Data.Add(src);
                    result.RecordsTotal++;
                }
            }
            catch (RsaException ex)
            {
                var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException ex)
            {
                var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, ex.Errors.Count > 0 ? ex.Errors[0].NativeError : 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            return result;
        }
        // POST api/Box
        public FacileJson<BoxDb> Post([FromBody]FacileJson<BoxDb> value)
        {
            // These validation failures are thrown before the try block, so they reach the client
            // directly without passing through the logging catch blocks.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            // The declared RecordsTotal must equal the number of items actually sent. For example,
            // Data with 2 items and RecordsTotal 3 is rejected with 400.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            var result = new FacileJson<BoxDb>();
            try
            {
                // The lock spans reading the current maximum code and inserting every record.
                // Without it, two concurrent posts in this process could read the same maximum and
                // assign the same box_codice.
                lock (BoxCodeLock)
                using (var cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    var cmd = new OdbcCommand
                        {
                            Connection = cn
                        };
                    // COALESCE turns the maximum of an empty table into 0, so the first box ever
                    // inserted gets code 1.
                    cmd.CommandText = "SELECT COALESCE(MAX(box_codice),0) FROM admin.box";
                    var maxCodice = Convert.ToInt64(cmd.ExecuteScalar());
                    // Each incoming record gets the next code after the last one assigned. For
                    // example, with a current maximum of 41, a two-record post assigns 42 and then
                    // 43, because maxCodice is advanced after each insert.
                    foreach (var src in value.Data)
                    {
                        object info = null;
                        var src1 = src;
                        src1.box_codice = 1 + (int)maxCodice;
                        // box_box is numbered separately for each (box_tipo, box_n_doc) pair. For
                        // example, if boxes 1 to 3 already exist for type 2 and document 10, the
                        // next record for that pair gets box_box 4.
                        cmd.CommandText = "SELECT COALESCE(MAX(box_box),0) FROM admin.box WHERE box_tipo = ? AND box_n_doc = ?";
                        // The same command object is reused for every query in this request, so
                        // its parameters are cleared before the two for this query are added.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = src.box_tipo;
                        cmd.Parameters.Add("@num", OdbcType.Int).Value = src.box_n_doc;
                        src.box_box = 1 + (int)Convert.ToInt64(cmd.ExecuteScalar());
                        // Inserts the record through BoxDb.Write. Any failure here ends the loop,
                        // so records earlier in the batch stay inserted while later ones are not
                        // attempted.
                        DbUtils.SqlWrite(BoxDb.Write, DbMessage.DB_INSERT, ref src1, ref info);
                        maxCodice = src1.box_codice;
                        // Re-reads the inserted row by its new code so the response carries the
                        // stored values. A row that is not found is simply left out of the result.
                        if (BoxDb.Search(ref cmd, src1.box_codice, ref src1))
                        {
                            if (result.Data == null)
                                result.Data = new List<BoxDb>();
                            result.Data.Add(src1);
                            result.RecordsTotal++;
                        }
                    }
                    cn.Close();
                }
            }
            catch (RsaException ex)
            {
                var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException ex)
            {
                var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, ex.Errors.Count > 0 ? ex.Errors[0].NativeError : 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            return result;
        }
        // PUT api/Box/5
        public FacileJson<BoxDb> Put(int id, [FromBody]FacileJson<BoxDb> value)
        {
            // Put replaces exactly one record. The envelope must hold one item, and the count
            // checks run in the same order as in Post.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            var result = new FacileJson<BoxDb>();
            try
            {
                var src = value.Data[0];
                // The route id and the body's box_codice must agree, so a body cannot update a
                // different row than the URL names.
                if (src.box_codice != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                object info = null;
                // Writes the whole record as sent, then re-reads it by box_codice. If the row
                // cannot be found afterwards, the client gets 404.
                DbUtils.SqlWrite(BoxDb.Write, DbMessage.DB_UPDATE, ref src, ref info);
                OdbcCommand cmd = null;
                if (!BoxDb.Search(ref cmd, src.box_codice, ref src))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                if (result.Data == null)
                    result.Data = new List<BoxDb>();
                result.Data.Add(src);
                result.RecordsTotal++;
            }
            catch (RsaException ex)
            {
                var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException ex)
            {
                var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, ex.Errors.Count > 0 ? ex.Errors[0].NativeError : 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            return result;
        }
        // PATCH api/Box/5
        public FacileJson<BoxDb> Patch(int id, [FromBody]GenericJson value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            var result = new FacileJson<BoxDb>();
            try
            {
                var src = new BoxDb();
                OdbcCommand cmd = null;
                // The existing row is loaded first, so a missing id yields 404 before any field
                // mapping or write happens.
                if (!BoxDb.Search(ref cmd, id, ref src))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                // Copies only the fields present in the single GenericJson item onto the loaded
                // record, so fields absent from the body keep their stored values.
                DbUtils.MapField(ref src, value.Data[0]);
                // The check runs after mapping, so it rejects a body that tries to change the key.
                // For example, patching id 7 with box_codice 8 returns 400.
                if (src.box_codice != id)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                
                object info = null;
                DbUtils.SqlWrite(BoxDb.Write, DbMessage.DB_UPDATE, ref src, ref info);
                // The command is reset to null before the second search, as it is before the
                // first, so the re-read gets the same starting state.
                cmd = null;
                if (!BoxDb.Search(ref cmd, src.box_codice, ref src))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                if (result.Data == null)
                    result.Data = new List<BoxDb>();
                result.Data.Add(src);
                result.RecordsTotal++;
            }
            catch (RsaException ex)
            {
                var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException ex)
            {
                var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, ex.Errors.Count > 0 ? ex.Errors[0].NativeError : 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            return result;
        }

        // DELETE api/Box/5
        public void Delete(int id)
        {
            try
            {
                var src = new BoxDb();
                OdbcCommand cmd = null;
                // Existence is checked first, so deleting an unknown id gives 404 instead of
                // passing an empty record to the delete write.
                if (!BoxDb.Search(ref cmd, id, ref src))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                
                object info = null;
                // Deletes the row as loaded by the search. The action returns no body, so success
                // is signalled only by the absence of an error response.
                DbUtils.SqlWrite(BoxDb.Write, DbMessage.DB_DELETE, ref src, ref info);
            }
            catch (RsaException ex)
            {
                var msg = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (OdbcException ex)
            {
                var msg = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, ex.Errors.Count > 0 ? ex.Errors[0].NativeError : 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var msg = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, msg);
            }
        }
    }
}
