/*
 * Exposes the invelett table as an HTTP resource: Blank hands out an empty template record, Get
 * lists all rows or fetches one by key, Post inserts, Put replaces, Patch merges a partial delta
 * and Delete removes a row. Records travel wrapped in FacileJson, whose Data list is created
 * lazily and whose RecordsTotal is counted up as records are added, so that it can be checked
 * against the list length. Reads go through InvelettDb.Search and writes through DbUtils.SqlWrite,
 * and each insert or update is followed by a re-read so the response shows what the database
 * holds. Failures become HttpResponseException with an ErrorJson body: 400 for malformed input,
 * 404 for missing keys and 500 for database or other errors.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Gestisce le operazioni CRUD su record della tabella invelett.
    /// </summary>
    public class InvelettController : RsaApiController
    {
        /// <summary>
        /// Restituisce un record vuoto di default.
        /// </summary>
        /// <returns>Record vuoto di default.</returns>
		[EnableCors(origins: "*", headers: "*", methods: "GET,POST,PUT,PATCH,DELETE")]
        [HttpGet]
        public FacileJson<InvelettDb> Blank()
        {
            // Returns one InvelettDb built by its parameterless constructor, with every field at
            // its default, which a client can fill in and send back to Post.
            FacileJson<InvelettDb> result = new FacileJson<InvelettDb>();
            InvelettDb blank = new InvelettDb();
            // Data may or may not already exist after the FacileJson constructor, so the list is
            // created only when absent; the same guard appears before every Add in this
            // controller.
            if (result.Data == null)
            {
                result.Data = new List<InvelettDb>();
            }
            result.Data.Add(blank);
            // Set directly to 1 so the count matches the one-element list.
            result.RecordsTotal = 1;
            return result;
        }
        /// <summary>
        /// Restituisce la lista di tutti record.
        /// </summary>
        /// <returns>Json con lista record.</returns>
        public FacileJson<InvelettDb> Get()
        {
            // When the query returns no rows, Data stays null and RecordsTotal keeps its starting
            // value; unlike Get(id), an empty result is not reported as 404.
            FacileJson<InvelettDb> result = new FacileJson<InvelettDb>();
            try
            {
                // A connection is opened per request and is disposed by the using block even when
                // an exception escapes before the explicit Close calls.
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    // Only rows with inv_serial above zero are listed, so rows with a serial of
                    // zero or below never appear here.
                    OdbcCommand cm = new OdbcCommand() { Connection = cn, CommandText = "SELECT * FROM " + InvelettDb.GetTableName() + " WHERE inv_serial > 0" };
                    OdbcDataReader r = cm.ExecuteReader();
                    while (r.Read())
                    {
                        InvelettDb item = new InvelettDb();
                        // Each row gets a fresh object that goes through Initialize and then
                        // SqlRead, which fills it from the reader's current row.
                        DbUtils.Initialize(ref item);
                        DbUtils.SqlRead(ref r, ref item);
                        if (result.Data == null)
                        {
                            result.Data = new List<InvelettDb>();
                        }
                        result.Data.Add(item);
                        // Incremented once per row, so RecordsTotal ends equal to Data.Count.
                        result.RecordsTotal++;
                    }
                    r.Close();
                    cn.Close();
                }
            }
            catch (RsaException oex)
            {
                // RsaException becomes a 500 whose Errors list holds the single code from
                // GetError; this branch writes nothing to the log, unlike the ODBC and generic
                // branches.
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = oex.Message;
                err.Errors = new List<int>();
                err.Errors.Add(oex.GetError());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (OdbcException dex)
            {
                // Logs the exception, then copies the NativeError of every entry in dex.Errors
                // into the body, so the client sees each driver error code and not only the first.
                Serilog.Log.Error(dex, "Errore ODBC");
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = dex.Message;
                err.Errors = new List<int>();
                for (int i = 0; i < dex.Errors.Count; i++)
                {
                    err.Errors.Add(dex.Errors[i].NativeError);
                }
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (HttpResponseException hre)
            {
                // Caught before the generic Exception handler so that a 400 or 404 already built
                // is logged and rethrown unchanged instead of being rewrapped as a 500.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes a 500 whose body carries only the message, with Errors
                // left unset.
                Serilog.Log.Error(ex, "Errore non gestito");
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = ex.Message;
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            return result;
        }
        /// <summary>
        /// Cerca record con chiave principale (id : numerico).
        /// </summary>
        /// <param name="id">Id record (unique).</param>
        /// <returns>Json con record trovato.</returns>
        public FacileJson<InvelettDb> Get(int id)
        {
            FacileJson<InvelettDb> result = new FacileJson<InvelettDb>();
            try
            {
                InvelettDb item = new InvelettDb();
                OdbcCommand cm = null;
                // Search is given a null command here; it reports whether key id exists and fills
                // item when it does. A false result leaves RecordsTotal at zero for the check
                // after the try.
                if (InvelettDb.Search(ref cm, id, ref item))
                {
                    if (result.Data == null)
                    {
                        result.Data = new List<InvelettDb>();
                    }
                    // At most one record is added, so a successful lookup ends with RecordsTotal
                    // at 1.
                    result.Data.Add(item);
                    result.RecordsTotal++;
                }
            }
            catch (RsaException oex)
            {
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = oex.Message;
                err.Errors = new List<int>();
                err.Errors.Add(oex.GetError());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (OdbcException dex)
            {
                Serilog.Log.Error(dex, "Errore ODBC");
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = dex.Message;
                err.Errors = new List<int>();
                for (int i = 0; i < dex.Errors.Count; i++)
                {
                    err.Errors.Add(dex.Errors[i].NativeError);
                }
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (HttpResponseException hre)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Errore non gestito");
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = ex.Message;
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            // The not-found check sits outside the try, so its 404 reaches the client without
            // passing through the logging catch blocks. It relies on RecordsTotal starting at
            // zero.
            if (result.RecordsTotal == 0)
            {
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = "Record non trovato : " + id;
                throw CreateHttpResponseException(HttpStatusCode.NotFound, JsonConvert.SerializeObject(err));
            }
            return result;
        }
        /// <summary>
        /// Crea record di nuovi dati.
        /// </summary>
        /// <param name="value">FacileJson con record nuovi da creare.</param>
        /// <returns>FacileJson di risposta con i dati nuovi creati.</returns>
        public FacileJson<InvelettDb> Post([FromBody] FacileJson<InvelettDb> value)
        {
            // The input checks run before the try, so their 400 responses are thrown directly and
            // are not logged by the HttpResponseException handler below.
            if (value == null)
            {
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = "Null input value";
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err)));
            }
            if (value.Data == null)
            {
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = "Null Data value";
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err)));
            }
            // RecordsTotal must equal the number of records sent: two records with RecordsTotal 3
            // are rejected. An empty Data list with RecordsTotal 0 passes, inserts nothing and
            // returns a result with Data null.
            if (value.Data.Count != value.RecordsTotal)
            {
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = "Il numero di record non corrispondente";
                throw new HttpResponseException(Request.CreateResponse(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err)));
            }
            FacileJson<InvelettDb> result = new FacileJson<InvelettDb>();
            long maxserial;
            try
            {
                /* FIND MAX SERIAL */
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    // One connection and command serve the whole batch, both for the MAX query and
                    // for the re-read of each inserted row.
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand() { Connection = cn };
                    /* trova la prima chiave libera per il nuovo record */
                    cm.CommandText = "SELECT COALESCE(MAX(inv_serial),0) FROM " + InvelettDb.GetTableName();
                    // COALESCE turns an empty table into 0, so the first serial handed out is 1.
                    maxserial = Convert.ToInt64(cm.ExecuteScalar());
                    foreach (InvelettDb row in value.Data)
                    {
                        object value2 = null;
                        // item and row name the same object, because a field of a foreach variable
                        // can only be assigned when its type is a class. The deposit and section
                        // defaults set on row below therefore reach the record that is written.
                        InvelettDb item = row;
                        // Serials are assigned here as max plus one and advanced per row. With a
                        // stored max of 41 and two incoming records, the first gets 42, maxserial
                        // then becomes 42, and the second gets 43. Any inv_serial sent by the
                        // client is overwritten.
                        item.inv_serial = 1 + (int)maxserial;
                        // Trim and ToUpper normalise the record before it is written, as Put and
                        // Patch also do.
                        DbUtils.Trim(ref item);
                        DbUtils.ToUpper(ref item);
                        /* Se non definiti deposito o sezione vengono impostati ai valori delle opzioni di avvio */
                        if (row.inv_dep == 0)
                        {
                            // A zero deposit or section counts as unset and is replaced by the
                            // startup options, which are fetched separately for each field.
                            row.inv_dep = DbUtils.GetStartupOptions().Deposito;
                        }
                        if (row.inv_sez == 0)
                        {
                            row.inv_sez = DbUtils.GetStartupOptions().Sezione;
                        }
                        /* inserimento nuovo record */
                        DbUtils.SqlWrite<InvelettDb, object>(InvelettDb.Write, DbMessage.DB_INSERT, ref item, ref value2);
                        // The next row continues numbering from the serial just written.
                        maxserial = item.inv_serial;
                        /* rilegge record inserito */
                        if (InvelettDb.Search(ref cm, item.inv_serial, ref item))
                        {
                            // The inserted row is re-read through cm so the response holds the
                            // stored values. A row that is not found again is left out, and
                            // RecordsTotal can then be lower than the number of records sent.
                            if (result.Data == null)
                            {
                                result.Data = new List<InvelettDb>();
                            }
                            result.Data.Add(item);
                            result.RecordsTotal++;
                        }
                    }
                    cn.Close();
                }
            }
            catch (RsaException oex)
            {
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = oex.Message;
                err.Errors = new List<int>();
                err.Errors.Add(oex.GetError());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (OdbcException dex)
            {
                Serilog.Log.Error(dex, "Errore ODBC");
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = dex.Message;
                err.Errors = new List<int>();
                for (int i = 0; i < dex.Errors.Count; i++)
                {
                    err.Errors.Add(dex.Errors[i].NativeError);
                }
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (HttpResponseException hre)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Errore non gestito");
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = ex.Message;
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            return result;
        }
        /// <summary>
        /// Sostituzione con nuovi dati di record esistente.
        /// </summary>
        /// <param name="id">Chiave record da sostituire.</param>
        /// <param name="value">FacileJson con ultima versione dati.</param>
        /// <returns>Json relativo al record modificato.</returns>
        public FacileJson<InvelettDb> Put(int id, [FromBody] FacileJson<InvelettDb> value)
        {
            // As in Post, these checks sit before the try, so their 400 responses are not logged;
            // here they are built with CreateHttpResponseException.
            if (value == null)
            {
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = "Null input value";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }
            if (value.Data == null)
            {
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = "Null Data value";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }
            if (value.Data.Count != value.RecordsTotal)
            {
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = "Il numero di record non corrispondente";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }
            // Put replaces exactly one record: a list of zero or two records is rejected even when
            // RecordsTotal matches.
            if (value.Data.Count != 1)
            {
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = "Il numero di record non valido";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }
            FacileJson<InvelettDb> result = new FacileJson<InvelettDb>();
            try
            {
                // db is the record written and, after Search refills it, the record returned.
                InvelettDb db = value.Data[0];
                // The key in the body must equal the route key: a PUT on id 5 with inv_serial 6
                // returns 400. This exception is raised inside the try, so the
                // HttpResponseException handler logs it and rethrows it.
                if (db.inv_serial != id)
                {
                    ErrorJson<int> err = new ErrorJson<int>();
                    err.Description = "Id risorsa non corrisponde all'id dei dati";
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
                }
                DbUtils.Trim(ref db);
                DbUtils.ToUpper(ref db);
                object value2 = null;
                // The whole record is written as an update with no lookup beforehand; whether the
                // key exists is only checked afterwards by the re-read.
                DbUtils.SqlWrite<InvelettDb, object>(InvelettDb.Write, DbMessage.DB_UPDATE, ref db, ref value2);
                OdbcCommand cm = null;
                // A failed re-read after the update is reported as 404. On success the response
                // carries the row as read back, not the body as sent.
                if (!InvelettDb.Search(ref cm, db.inv_serial, ref db))
                {
                    ErrorJson<int> err = new ErrorJson<int>();
                    err.Description = "Risorsa non trovata";
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, JsonConvert.SerializeObject(err));
                }
                if (result.Data == null)
                {
                    result.Data = new List<InvelettDb>();
                }
                result.Data.Add(db);
                result.RecordsTotal++;
            }
            catch (RsaException oex)
            {
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = oex.Message;
                err.Errors = new List<int>();
                err.Errors.Add(oex.GetError());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (OdbcException dex)
            {
                Serilog.Log.Error(dex, "Errore ODBC");
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = dex.Message;
                err.Errors = new List<int>();
                for (int i = 0; i < dex.Errors.Count; i++)
                {
                    err.Errors.Add(dex.Errors[i].NativeError);
                }
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (HttpResponseException hre)
            {
                // Catches the 400 and 404 raised inside the try above and passes them on unchanged
                // after logging.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Errore non gestito");
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = ex.Message;
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            return result;
        }
        /// <summary>
        /// Applica patch su record esistente : per ogni campo movimentato
        /// all'interno di Data vengono modificati i dati del record in db.
        /// </summary>
        /// <param name="id">Chiave record da modificare.</param>
        /// <param name="value">FacileJson con delta dati da aggiornare.</param>
        /// <returns>Json relativo al record modificato.</returns>
        public FacileJson<InvelettDb> Patch(int id, [FromBody] GenericJson value)
        {
            // The body is a GenericJson whose single Data entry holds only the fields to change,
            // not a full InvelettDb.
            if (value == null)
            {
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = "Null input value";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }
            if (value.Data == null)
            {
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = "Null Data value";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }
            else if (value.Data.Count != value.RecordsTotal)
            {
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = "Numero di record non corrispondente";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }
            // Only one delta is accepted per request, even when RecordsTotal matches a larger
            // list.
            if (value.Data.Count != 1)
            {
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = "Il numero di record non valido";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }
            FacileJson<InvelettDb> result = new FacileJson<InvelettDb>();
            try
            {
                /* finds record to change */
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    // Unlike Get(id) and Put, Search receives a command bound to an open
                    // connection, and that command is reused for the read before the merge and the
                    // re-read after it.
                    OdbcCommand cm = new OdbcCommand() { Connection = cn };
                    InvelettDb item = new InvelettDb();
                    // The stored record is loaded first because the delta names only some fields;
                    // the rest must come from the database before the update writes the whole row.
                    if (!InvelettDb.Search(ref cm, id, ref item))
                    {
                        ErrorJson<int> err = new ErrorJson<int>();
                        err.Description = "Risorsa non trovata";
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, JsonConvert.SerializeObject(err));
                    }
                    /* applica delta */
                    DbUtils.MapField<InvelettDb>(ref item, value.Data[0]);
                    // The key check comes after the delta is merged, so a delta that changes the
                    // key is rejected. For a PATCH on id 7, a delta that sets inv_serial to 8
                    // leaves item.inv_serial at 8, and the request gets 400.
                    if (item.inv_serial != id)
                    {
                        ErrorJson<int> err = new ErrorJson<int>();
                        err.Description = "Id risorsa non corrisponde all'id dei dati";
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
                    }
                    DbUtils.Trim(ref item);
                    DbUtils.ToUpper(ref item);
                    object value2 = null;
                    // Writes the merged record as an update, then re-reads it on the same command
                    // so the response reflects the stored row.
                    DbUtils.SqlWrite<InvelettDb, object>(InvelettDb.Write, DbMessage.DB_UPDATE, ref item, ref value2);
                    /* rilegge record modificato */
                    if (!InvelettDb.Search(ref cm, item.inv_serial, ref item))
                    {
                        ErrorJson<int> err = new ErrorJson<int>();
                        err.Description = "Risorsa non trovata";
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, JsonConvert.SerializeObject(err));
                    }
                    // The result holds exactly one record, so RecordsTotal ends at 1.
                    if (result.Data == null)
                    {
                        result.Data = new List<InvelettDb>();
                    }
                    result.Data.Add(item);
                    result.RecordsTotal++;
                    cn.Close();
                }
            }
            catch (RsaException oex)
            {
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = oex.Message;
                err.Errors = new List<int>();
                err.Errors.Add(oex.GetError());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (OdbcException dex)
            {
                Serilog.Log.Error(dex, "Errore ODBC");
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = dex.Message;
                err.Errors = new List<int>();
                for (int i = 0; i < dex.Errors.Count; i++)
                {
                    err.Errors.Add(dex.Errors[i].NativeError);
                }
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (HttpResponseException hre)
            {
                // Passes on the 404 from the lookups and the 400 from the key check, after logging
                // them.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Errore non gestito");
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = ex.Message;
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            return result;
        }
        /// <summary>
        /// Cancellazione record esistente.
        /// </summary>
        /// <param name="id">Chiave record da cancellare.</param>
        public void Delete(int id)
        {
            try
            {
                /* search record to delete */
                InvelettDb item = new InvelettDb();
                OdbcCommand cm = null;
                // Search confirms the key exists, giving 404 otherwise, and loads the full record
                // that is then handed to SqlWrite for the delete.
                if (!InvelettDb.Search(ref cm, id, ref item))
                {
                    ErrorJson<int> err = new ErrorJson<int>();
                    err.Description = "Risorsa non trovata";
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, JsonConvert.SerializeObject(err));
                }
                /* cancellazione record */
                object value = null;
                // The method is void, so a successful delete returns no body; ASP.NET Web API
                // answers a void action with 204 No Content.
                DbUtils.SqlWrite<InvelettDb, object>(InvelettDb.Write, DbMessage.DB_DELETE, ref item, ref value);
            }
            catch (RsaException oex)
            {
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = oex.Message;
                err.Errors = new List<int>();
                err.Errors.Add(oex.GetError());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (OdbcException dex)
            {
                Serilog.Log.Error(dex, "Errore ODBC");
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = dex.Message;
                err.Errors = new List<int>();
                for (int i = 0; i < dex.Errors.Count; i++)
                {
                    err.Errors.Add(dex.Errors[i].NativeError);
                }
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (HttpResponseException hre)
            {
                // Passes on the 404 from the lookup above after logging it.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any failure not already mapped becomes a 500 carrying only the exception
                // message, as in the other actions.
                Serilog.Log.Error(ex, "Errore non gestito");
                ErrorJson<int> err = new ErrorJson<int>();
                err.Description = ex.Message;
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
        }
    }
}
