/*
 * Moves documents (headers, their rows and their serial numbers) between the ODBC database and a
 * syncing client. GetForSync reads headers from admin.fatture2 into Documenti objects, then loads
 * each header's rows from admin.fatrow2 and, when the serial option is on, loads serials from
 * admin.fatseria and hangs each one on its matching row. PostFromSync writes each received
 * Documenti through DbUtils.SqlWrite and returns one TableSync outcome per document it attempted.
 * DeleteRows deletes the given rows, then re-reads and returns the header of every document it
 * touched. Each action opens its own connection and reuses a single OdbcCommand for all its
 * statements, so each reader is closed before the next execute, and database or unexpected errors
 * reach the client as HTTP 500 carrying an RsaResponse.
 */
using System;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.ViewModel;
using FacileWebApiService.Extensions;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Linq;

namespace FacileWebApiService.Controller
{
    // =============================
    // Controller for Documenti
    //
    // Controller chiamato dal client per passare i dati dalla tabella Documenti
    //
    //    [HttpGet]  => dal server al client
    //    [HttpPost] => dal client al server
    // =============================

    public partial class DocumentiController : RsaApiController
    {
        /// <summary>
        /// Returns headers with their rows and serials. With no date it reads the whole table in
        /// key order. With a date it reads only headers whose fat_last_update is at or after that
        /// date, ordered by that field. limit and offset are only handed to DbUtils.QueryAdapt
        /// along with the SQL text.
        /// </summary>
        [HttpGet]
        [Route("api/documenti/getforsync")]
        [Route("api/documenti/getforsync/{limit}")]
        [Route("api/documenti/getforsync/{limit}/{offset}")]
        [Route("api/documenti/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<Documenti> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            #region try
            try
            {
                // The connection lives only for this call, and the using block disposes it even
                // when an exception leaves early.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // create and open the connection object
                    conn.Open();
                    // This one command runs the header query, then the rows and serials queries
                    // for every document, so its text and parameters are reset before each use.
                    OdbcCommand comm = new OdbcCommand();
                    comm.Connection = conn;

                    // Reserve room for Response Data
                    FacileJson<Documenti> response = new FacileJson<Documenti>();

                    // Selecting WHERE...

                    if (null != data)
                    {
                        // Incremental mode: the single "?" marker is bound to the date below.
                        comm.CommandText = DbUtils.QueryAdapt(
                            "SELECT * FROM admin.fatture2" +
                            " WHERE fat_last_update >= ?" +
                            " ORDER BY fat_last_update",
                            limit,
                            offset
                            );
                        comm.Parameters.Clear();
                        // ODBC binds "?" markers by position, so the name "data" has no effect,
                        // and this must be the only parameter in the collection.
                        comm.Parameters.Add("data", OdbcType.DateTime).Value = (DateTime)data;
                    }
                    else
                    {
                        // Full mode: no markers, so the parameter collection is just emptied.
                        comm.CommandText = DbUtils.QueryAdapt(
                            "SELECT * FROM admin.fatture2" +
                            // Necessario il criterio di ordinamento per il controllo dell'interruzione chiave
                            // in GetAllDocuments().
                            " ORDER BY fat_anno, fat_tipo, fat_n_doc",
                            limit,
                            offset
                            );
                        comm.Parameters.Clear();
                    }

                    // Get header from DB
                    OdbcDataReader dr = comm.ExecuteReader();
                    // Each header row becomes one Documenti whose rows and serials are still
                    // unset; they are filled in the second phase below.
                    while (dr.Read())
                    {
                        // reserve room for Document
                        Documenti documento = new Documenti();

                        // read header from DataReader
                        DbUtils.SqlRead<FattureDb>(ref dr, ref documento.header, FattureDb.GetJoinExcludeFields(), false);

                        // Add new document to response
                        if (response.Data == null)
                        {
                            // Data is created only on the first header, so when no header matches
                            // it stays null, the rows phase is skipped, and the client gets null
                            // Data with RecordsTotal 0.
                            response.Data = new List<Documenti>();
                        }
                        response.Data.Add(documento);
                        // RecordsTotal counts headers only. Rows and serials nested inside them
                        // are not counted.
                        response.RecordsTotal++;
                    }
                    // The header reader must be closed before the same command is executed again
                    // for the rows.
                    dr.Close();

                    // Query the Row table and get related rows
                    if (response.Data != null)
                    {
                        // The rows of one document are selected by its three key fields and
                        // ordered by their insertion date and time.
                        const string CMD_READ_ROWS =
                            @"
						SELECT * 
						FROM admin.fatrow2 
						WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ? 
						ORDER BY rig_anno, rig_tipo, rig_n_doc, rig_d_ins, rig_t_ins
						";

                        // Serials are ordered like rows, plus sft_row_id, so serials of the same
                        // row keep a stable order.
                        const string CMD_READ_SERIALS =
                            @"
						SELECT * 
						FROM admin.fatseria
						WHERE sft_anno = ? AND sft_tipo = ? AND sft_n_doc = ?
						ORDER BY sft_anno, sft_tipo, sft_n_doc, sft_d_ins, sft_t_ins, sft_row_id
						";

                        #region Query
                        // Both texts are adapted once, with limit and offset both 0, outside the
                        // loop and reused for every document.
                        string readRows = DbUtils.QueryAdapt(CMD_READ_ROWS, 0, 0);
                        string readSerials = DbUtils.QueryAdapt(CMD_READ_SERIALS, 0, 0);
                        #endregion

                        #region Foreach
                        foreach (var doc in response.Data)
                        {
                            comm.CommandText = readRows;

                            // Clearing drops the previous statement's parameters; the three added
                            // next must follow the marker order anno, tipo, n_doc.
                            comm.Parameters.Clear();
                            comm.Parameters.Add("anno", OdbcType.Int).Value = doc.header.fat_anno;
                            comm.Parameters.Add("tipo", OdbcType.SmallInt).Value = doc.header.fat_tipo;
                            comm.Parameters.Add("ndoc", OdbcType.Int).Value = doc.header.fat_n_doc;

                            // Add Rows to Document
                            dr = comm.ExecuteReader();
                            // Rows are appended in the query's order, and doc.rows stays null for
                            // a document that has none.
                            while (dr.Read())
                            {
                                // reserve room for FatRowDb
                                FatRowDb row = new FatRowDb();

                                // read rows from DataReader
                                DbUtils.SqlRead<FatRowDb>(ref dr, ref row, FatRowDb.GetJoinExcludeFields(), false);

                                // Add few FatRowDb to current document
                                if (doc.rows == null)
                                {
                                    doc.rows = new List<FatRowDb>();
                                }
                                doc.rows.Add(row);
                            }
                            // Closed before the serials query reuses the command.
                            dr.Close();

                            // Query the FatSerial table and get related serial numbers
                            if (doc.rows != null && DbUtils.GetImpoOptions().dit_gest_seriali)
                            {
                                // Serials are read only when the document has at least one row and
                                // the dit_gest_seriali option is set; the option is fetched again
                                // for every document.
                                comm.CommandText = readSerials;

                                comm.Parameters.Clear();
                                comm.Parameters.Add("anno", OdbcType.Int).Value = doc.header.fat_anno;
                                comm.Parameters.Add("tipo", OdbcType.SmallInt).Value = doc.header.fat_tipo;
                                comm.Parameters.Add("ndoc", OdbcType.Int).Value = doc.header.fat_n_doc;

                                // Add FatSerial to Document
                                dr = comm.ExecuteReader();
                                // Each serial record is matched against the document's rows as it
                                // is read, so rows must already be loaded at this point.
                                while (dr.Read())
                                {
                                    // reserve room for FatSerialDb
                                    FatSerialDb serial = new FatSerialDb();

                                    // read FatSerials from DataReader
                                    DbUtils.SqlRead<FatSerialDb>(ref dr, ref serial);

                                    // For each serial find right row and add serial number to that row
                                    foreach (var row in doc.rows)
                                    {
                                        // The chain works as an AND of five comparisons: once one
                                        // field differs, match stays false. For example, the same
                                        // anno, tipo and n_doc but a different insertion time
                                        // gives false.
                                        bool match = (serial.sft_anno == row.rig_anno);
                                        match = (serial.sft_tipo == row.rig_tipo) ? match : false;
                                        match = (serial.sft_n_doc == row.rig_n_doc) ? match : false;
                                        match = (serial.sft_d_ins == row.rig_d_ins) ? match : false;
                                        match = (serial.sft_t_ins == row.rig_t_ins) ? match : false;
                                        if (match)
                                        {
                                            if (row.serials == null)
                                            {
                                                row.serials = new List<string>();
                                            }
                                            row.serials.Add(serial.sft_serial);
                                            // A serial goes to the first matching row only. A
                                            // serial that matches no row is read and then dropped
                                            // without being attached anywhere.
                                            break;
                                        }
                                    }
                                }
                                // Closed so the next document's rows query can reuse the command.
                                dr.Close();
                            }
                        }
                        #endregion
                    }

                    // Close the connection to the database
                    conn.Close();

                    // Return the response object
                    return response;
                }
            }
            #endregion
            #region catch
            catch (RsaException e)
            {
                // Application errors keep their own error code and stack trace and are returned
                // with status 500.
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException e)
            {
                // The first ODBC error entry supplies the native code; with no entries the code
                // sent is 0.
                int nativeError = 0;
                if (e.Errors.Count > 0)
                {
                    nativeError = e.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException e)
            {
                // This clause must stay ahead of the generic one. It logs the exception and
                // rethrows it unchanged, so its original status reaches the client instead of
                // being rewrapped as a 500.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                // Any other failure is reported as a generic error with code 0.
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            #endregion
        }

        /// <summary>
        /// Bulk-inserts each received document and returns a per-document outcome keyed by anno,
        /// tipo and number. A failing document does not stop the others.
        /// </summary>
        [HttpPost]
        [Route("api/documenti/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<Documenti> value)
        {
            #region Check Input

            // The input checks run before the try block, so their 400 responses skip the logging
            // clause below.
            if (value == null)
            {
                throw CreateHttpResponseException(
                    HttpStatusCode.BadRequest,
                    "Null input value"
                    );
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(
                    HttpStatusCode.BadRequest,
                    "Null Data value"
                    );
            }
            // RecordsTotal must equal the list length. For example, 3 documents sent with
            // RecordsTotal 2 are rejected before anything is written.
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(
                    HttpStatusCode.BadRequest,
                    "Il numero di record non corrispondente"
                    );
            }

            #endregion

            #region try
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // create and open the connection object
                    conn.Open();
                    OdbcCommand comm = new OdbcCommand();
                    comm.Connection = conn;

                    // The response lists outcomes in the same order as the input documents.
                    FacileJson<TableSync> response = new FacileJson<TableSync>();

                    foreach (Documenti d in value.Data)
                    {
                        // Copied into a local because a foreach iteration variable cannot be
                        // passed by ref to SqlWrite.
                        Documenti documento = d;

                        // The key is captured before the write, so the outcome stays identifiable
                        // even if the write throws.
                        TableSync ts = new TableSync();
                        ts.anno = documento.header.fat_anno;
                        ts.tipo = documento.header.fat_tipo;
                        ts.codice = documento.header.fat_n_doc;

                        try
                        {
                            object o = null;
                            // The second ref argument has no use here, so a null object is passed.
                            DbUtils.SqlWrite<Documenti, object>(ref comm, Documenti.WriteSync, DbMessage.DB_BULK_INS, ref documento, ref o);
                        }
                        catch (RsaException ex)
                        {
                            // The document key is appended to the message as anno-tipo-shown
                            // number/registro. For example, anno 5, tipo 1 and registro 2 give
                            // "5-1-<shown number>/2".
                            ts.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message + String.Format("{0}-{1}-{2}/{3}", documento.header.fat_anno, documento.header.fat_tipo, DbUtils.GetShowedNumDoc(documento.header.fat_n_doc), documento.header.fat_registro), ex.GetStackTrace());
                        }
                        catch (OdbcException ex)
                        {
                            int nativeError = 0;
                            if (ex.Errors.Count > 0)
                            {
                                nativeError = ex.Errors[0].NativeError;
                            }
                            ts.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message + String.Format("{0}-{1}-{2}/{3}", documento.header.fat_anno, documento.header.fat_tipo, DbUtils.GetShowedNumDoc(documento.header.fat_n_doc), documento.header.fat_registro), ex.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            ts.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message + String.Format("{0}-{1}-{2}/{3}", documento.header.fat_anno, documento.header.fat_tipo, DbUtils.GetShowedNumDoc(documento.header.fat_n_doc), documento.header.fat_registro), ex.StackTrace);
                        }
                        finally
                        {
                            // Running in finally adds an entry whether the write succeeded or
                            // failed; ts.ex stays unset when nothing was thrown.
                            if (response.Data == null)
                            {
                                response.Data = new List<TableSync>();
                            }
                            response.Data.Add(ts);
                            response.RecordsTotal++;
                        }

                        // If the connection has dropped, the loop stops. Later documents get no
                        // entry, so the response can hold fewer records than were sent.
                        if (conn.State != System.Data.ConnectionState.Open)
                        {
                            break;
                        }
                    }

                    // Close the connection to the database
                    conn.Close();

                    // Return the response object
                    return response;
                }
            }
            #endregion
            #region catch
            catch (RsaException e)
            {
                // Failures of single documents are caught inside the loop, so these outer clauses
                // only see errors outside it, such as opening the connection.
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException e)
            {
                int nativeError = 0;
                if (e.Errors.Count > 0)
                {
                    nativeError = e.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException e)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            #endregion
        }

        /// <summary>
        /// Deletes the given rows, then returns the re-read header of each distinct document they
        /// belonged to, in order of first appearance.
        /// </summary>
        [HttpDelete]
        [Route("api/documenti/deleterows")]
        public FacileJson<FattureDb> DeleteRows([FromBody]FacileJson<FatRowDb> value)
        {
            #region Check Input

            if (value == null)
            {
                throw CreateHttpResponseException(
                    HttpStatusCode.BadRequest,
                    "Null input value"
                    );
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(
                    HttpStatusCode.BadRequest,
                    "Null Data value"
                    );
            }
            // Same count check as PostFromSync: the list length must equal RecordsTotal.
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(
                    HttpStatusCode.BadRequest,
                    "Il numero di record non corrispondente"
                    );
            }

            #endregion

            #region try
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // create and open the connection object
                    conn.Open();
                    OdbcCommand comm = new OdbcCommand();
                    comm.Connection = conn;

                    // reserve room for Response Data
                    FacileJson<FattureDb> response = new FacileJson<FattureDb>();

                    // Fase 1 - Cancella tutte le righe indicate

                    // Tiene traccia dei documenti ricalcolati
                    List<DocumentiList> recalcList = new List<DocumentiList>();
                    // First phase: collect the affected documents and delete every row.
                    foreach (var doc in value.Data)
                    {
                        SerialParam serialParam = null;
                        // Copied into a local because SqlWrite takes the row by ref, which a
                        // foreach variable cannot be.
                        var row = doc;
                        bool fnd = false;
                        // Linear search for duplicates. Rows from documents A, A, B leave
                        // recalcList holding A and B, so each document is re-read only once.
                        foreach (var d in recalcList)
                        {
                            if (d.anno == row.rig_anno && d.tipo == row.rig_tipo && d.numero == row.rig_n_doc)
                            {
                                fnd = true;
                                break;
                            }
                        }
                        if (fnd == false)
                        {
                            DocumentiList dl = new DocumentiList();
                            dl.anno = row.rig_anno;
                            dl.tipo = row.rig_tipo;
                            dl.numero = row.rig_n_doc;
                            recalcList.Add(dl);
                        }

                        // delete row and recalc 
                        row.Recalc(ref comm);
                        // Row.Recalc has already run on the same command before the delete;
                        // serialParam is passed as null.
                        DbUtils.SqlWrite<FatRowDb, SerialParam>(ref comm, FatRowDb.Write, DbMessage.DB_DELETE, ref row, ref serialParam);
                    }
                    // Second phase: runs only after every row is deleted, so each re-read header
                    // reflects all deletions for its document.
                    foreach (var doc in recalcList)
                    {
                        #region Read
                        // Create new document to hold data
                        FattureDb document = new FattureDb();

                        // Read document from DB
                        if (!FattureDb.Search(ref comm, doc.anno, doc.tipo, doc.numero, ref document))
                        {
                            // A missing document ends the whole request through the RsaException
                            // clause with status 500 and no document list, although deletions
                            // already run in the first phase remain in effect.
                            throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                        }
                        #endregion

                        #region Add to response
                        if (response.Data == null)
                        {
                            response.Data = new List<FattureDb>();
                        }
                        // One header per distinct document, so RecordsTotal equals the number of
                        // documents, not the number of rows deleted.
                        response.Data.Add(document);
                        response.RecordsTotal++;
                        #endregion
                    }

                    // Close the connection to the database
                    conn.Close();

                    // Return the response object
                    return response;
                }
            }
            #endregion
            #region catch
            catch (RsaException e)
            {
                // Same error mapping as the other actions: application errors keep their own code
                // and are returned with status 500.
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException e)
            {
                int nativeError = 0;
                if (e.Errors.Count > 0)
                {
                    nativeError = e.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException e)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            #endregion
        }
    }
}
