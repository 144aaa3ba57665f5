/*
 * Exposes HTTP endpoints over the admin.varcodart table, where each row pairs an old code
 * (vco_old_codice) with a new one (vco_new_codice), and applies those pairs to admin.artanag. Read
 * endpoints open an ODBC connection, build SQL through DbUtils.QueryAdapt, and copy rows into
 * VariaCodiciDb items inside a FacileJson envelope whose RecordsTotal normally counts the returned
 * items. Write endpoints first check that envelope (non-null Data, item count equal to
 * RecordsTotal), then go through DbUtils.SqlWrite with VariaCodiciDb.Write and an operation code.
 * GetForSync and PostFromSync move rows between server and client. ApplicaVariazioni processes
 * rows whose vco_applicato is null and stamps them once processed. Failures reach the caller as
 * HttpResponseException, most of them carrying an RsaResponse.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Web.Http;
using System.Net;
using Serilog;
using System.Net.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Extensions;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// The wildcard CORS attribute accepts requests from any origin, with any header and any
    /// method, for every action in this controller.
    /// </summary>
    [EnableCors("*", "*", "*")] //Enable external request
    public class VariaCodiciController : RsaApiController
    {
        /// <summary>
        /// Returns a one-item envelope holding a VariaCodiciDb initialised by VariaCodiciDb.Blank,
        /// so a client can get a new record's starting values without anything being written.
        /// </summary>
        [HttpGet]
        public FacileJson<VariaCodiciDb> Blank()
        {
            try
            {
                using (OdbcConnection db = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    var dataJson = new FacileJson<VariaCodiciDb>();

                    db.Open();

                    OdbcCommand dbcmd = new OdbcCommand();
                    dbcmd.Connection = db;

                    VariaCodiciDb dbItem = new VariaCodiciDb();
                    // Blank receives the live command by ref, so it can query through the open
                    // connection while filling dbItem.
                    VariaCodiciDb.Blank(ref dbcmd, ref dbItem);

                    if (dataJson.Data == null)
                        dataJson.Data = new List<VariaCodiciDb>();

                    dataJson.Data.Add(dbItem);
                    // With exactly one item added, RecordsTotal ends at 1.
                    dataJson.RecordsTotal++;

                    db.Close();

                    return dataJson;
                }
            }
            catch (RsaException sex)
            {
                // The same four catch blocks appear in every action: RsaException keeps its own
                // error code and stack trace, ODBC errors keep the driver's native code, other
                // errors get code 0, and all of them become a 500 response.
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, sex.GetError(), sex.Message, sex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException oex)
            {
                int nativeErrorCode = 0;
                // An OdbcException can carry an empty Errors collection, so the native code stays
                // 0 unless at least one error entry exists.
                if (oex.Errors.Count > 0)
                    nativeErrorCode = oex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErrorCode, oex.Message, oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException hex)
            {
                // This catch must stay ahead of the generic Exception catch: the HTTP errors built
                // inside the try (for example 400 or 404) are logged and rethrown unchanged, and
                // would otherwise be wrapped again as a 500.
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        // Questa routine viene usata per tutte le chiamate da Tabulator. 
        [Route("api/variacodici/get")]
        public FacileJson<VariaCodiciDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            try
            {
                // The raw filter is checked before any connection is opened; when SqlDangerCheck
                // flags it, the RsaException thrown here is caught below and returned as a 500
                // with the reserved-words error code.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection db = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    var dataJson = new FacileJson<VariaCodiciDb>();

                    db.Open();

                    OdbcCommand dbcmd = new OdbcCommand();
                    dbcmd.Connection = db;

                    // The search text is uppercased and then quoted once, and the same literal is
                    // reused in all three LIKE clauses of both queries.
                    var ds = search.ToUpper().SqlQuote(true, true, true);

                    // Se richiesto di scaricare il totale dei record in lista
                    long totalCount = 0;
                    // The count query repeats the exact WHERE clauses of the page query, so the
                    // total describes the same row set the pages are cut from.
                    if (inlinecount)
                    {
                        string stmt = "SELECT COUNT(*) FROM admin.varcodart";

                        // vco_codice > 0 is applied in every case, and a client filter is added
                        // inside parentheses so its own OR terms cannot escape the AND.
                        if (string.IsNullOrWhiteSpace(filter))
                            stmt += " WHERE vco_codice > 0";
                        else
                            stmt += " WHERE vco_codice > 0 AND (" + filter + ")";

                        if (!string.IsNullOrWhiteSpace(search))
                            stmt += " AND (vco_old_codice LIKE " + ds + " OR vco_new_codice LIKE " + ds + " OR TRIM(CAST(vco_codice AS VARCHAR(15))) LIKE " + ds + ")";

                        dbcmd.CommandText = DbUtils.QueryAdapt(stmt);

                        // ExecuteScalar returns the single COUNT value, converted to long.
                        totalCount = Convert.ToInt64(dbcmd.ExecuteScalar());
                    }

                    // Seleziona record pagina richiesta
                    {
                        string stmt = "SELECT * FROM admin.varcodart";

                        if (string.IsNullOrWhiteSpace(filter))
                            stmt += " WHERE vco_codice > 0";
                        else
                            stmt += " WHERE vco_codice > 0 AND (" + filter + ")";

                        if (!string.IsNullOrWhiteSpace(search))
                            stmt += " AND (vco_old_codice LIKE " + ds + " OR vco_new_codice LIKE " + ds + " OR TRIM(CAST(vco_codice AS VARCHAR(15))) LIKE " + ds + ")";

                        // With no orderby the rows are sorted by key. A non-empty orderby is used
                        // only if IsOrderByList accepts it; otherwise a 400 is thrown, which the
                        // HttpResponseException catch logs and rethrows.
                        if (string.IsNullOrWhiteSpace(orderby))
                            stmt += " ORDER BY vco_codice";
                        else if (orderby.IsOrderByList())
                            stmt += " ORDER BY " + orderby;
                        else
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");

                        // top and skip are handed to QueryAdapt together with the statement, so
                        // the paging clause is produced by that helper and not written here.
                        dbcmd.CommandText = DbUtils.QueryAdapt(stmt, top, skip);

                        OdbcDataReader dbrd = dbcmd.ExecuteReader();

                        while (dbrd.Read())
                        {
                            VariaCodiciDb dbItem = new VariaCodiciDb();
                            // SqlRead fills the new item from the reader's current row; a fresh
                            // item is created for each row so no values carry over between rows.
                            DbUtils.SqlRead(ref dbrd, ref dbItem);

                            // Data stays null until the first row arrives, so an empty result
                            // returns a null list with RecordsTotal 0.
                            if (dataJson.Data == null)
                                dataJson.Data = new List<VariaCodiciDb>();

                            dataJson.Data.Add(dbItem);
                            dataJson.RecordsTotal++;
                        }

                        // The reader is closed before the connection so the connection is no
                        // longer busy when it is closed.
                        dbrd.Close();
                    }

                    db.Close();

                    // Sovrascrive se impostato il valore totalCount
                    if (inlinecount != false)
                        dataJson.RecordsTotal = totalCount;

                    return dataJson;
                }
            }
            catch (RsaException sex)
            {
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, sex.GetError(), sex.Message, sex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException oex)
            {
                int nativeErrorCode = 0;
                if (oex.Errors.Count > 0)
                    nativeErrorCode = oex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErrorCode, oex.Message, oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        // Questa routine viene usata per chiamate Get Http 
        // http: //localhost:63296/api/variacodici/get/5
        [HttpGet]
        [Route("api/variacodici/get/{codice}")]
        public FacileJson<VariaCodiciDb> Get(int codice)
        {
            // No connection is opened here; a null command is passed by ref and Search is left to
            // work with it.
            try
            {
                var dataJson = new FacileJson<VariaCodiciDb>();

                VariaCodiciDb dbItem = new VariaCodiciDb();
                OdbcCommand dbcmd = null;

                bool srcResult = VariaCodiciDb.Search(ref dbcmd, codice, ref dbItem);

                // A key that is not found gives an empty envelope (Data null, RecordsTotal 0) with
                // status 200, not a 404.
                if (srcResult)
                {
                    if (dataJson.Data == null)
                        dataJson.Data = new List<VariaCodiciDb>();

                    dataJson.Data.Add(dbItem);
                    dataJson.RecordsTotal++;
                }

                return dataJson;
            }
            catch (RsaException sex)
            {
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, sex.GetError(), sex.Message, sex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException oex)
            {
                int nativeErrorCode = 0;
                if (oex.Errors.Count > 0)
                    nativeErrorCode = oex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErrorCode, oex.Message, oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        // Questa routine viene usata per ottenere la lista di tutti i record, viene usata in fase di sincronizzazione tra server e client
        // http: //localhost:63296/api/VariaCodici/GetForSync?limit=1000&offset=1000&data=20190403000000

        [HttpGet]
        [Route("api/variacodici/getforsync")]
        [Route("api/variacodici/getforsync/{limit}")]
        [Route("api/variacodici/getforsync/{limit}/{offset}")]
        [Route("api/variacodici/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<VariaCodiciDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            // The four routes let limit, offset and data arrive as path segments or, with the
            // default route, as query-string values; anything left out keeps its default of 0, 0
            // or null.
            try
            {
                using (OdbcConnection db = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    var dataJson = new FacileJson<VariaCodiciDb>();

                    db.Open();

                    OdbcCommand dbcmd = new OdbcCommand();
                    dbcmd.Connection = db;

                    // With a date, only rows whose vco_last_update is at or after it are returned,
                    // ordered by that column so that successive limit/offset pages follow update
                    // order; without a date, every row is returned in key order.
                    if (data != null)
                    {
                        dbcmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.varcodart WHERE vco_last_update >= ? ORDER BY vco_last_update", limit, offset);
                        dbcmd.Parameters.Clear();
                        // ODBC binds "?" markers by position, so the parameter name is ignored and
                        // only the order of Add calls matters.
                        dbcmd.Parameters.Add("data", OdbcType.DateTime).Value = data;
                    }
                    else
                    {
                        dbcmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.varcodart ORDER BY vco_codice", limit, offset);
                        dbcmd.Parameters.Clear();
                    }

                    OdbcDataReader dbrd = dbcmd.ExecuteReader();

                    while (dbrd.Read())
                    {
                        VariaCodiciDb dbItem = new VariaCodiciDb();
                        DbUtils.SqlRead(ref dbrd, ref dbItem);

                        // vco_applicato is cleared on every row sent out, so a client never
                        // receives the date on which a change was applied here.
                        dbItem.vco_applicato = null;

                        if (dataJson.Data == null)
                            dataJson.Data = new List<VariaCodiciDb>();

                        dataJson.Data.Add(dbItem);
                        dataJson.RecordsTotal++;
                    }

                    dbrd.Close();

                    db.Close();

                    return dataJson;
                }
            }
            catch (RsaException sex)
            {
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, sex.GetError(), sex.Message, sex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException oex)
            {
                int nativeErrorCode = 0;
                if (oex.Errors.Count > 0)
                    nativeErrorCode = oex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErrorCode, oex.Message, oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        // Questa routine viene usata per salvare un record recuperato ricevuto da GetForSync
        // con chiavi uguali esegue update altrimenti insert

        [HttpPost]
        [Route("api/variacodici/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<VariaCodiciDb> value)
        {
            // These checks run outside the try block, so their 400 responses bypass the logging
            // catch.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            // RecordsTotal must equal the number of items sent; for example, 3 items with
            // RecordsTotal 2 are rejected with 400 before anything is written.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection db = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    db.Open();

                    OdbcCommand dbcmd = new OdbcCommand();
                    dbcmd.Connection = db;

                    var dataJson = new FacileJson<TableSync>();

                    // Every incoming record gets its own TableSync result holding its key and
                    // either a null ex or the error that record raised, so the response lists one
                    // result per input record, in input order.
                    foreach (VariaCodiciDb v in value.Data)
                    {
                        var dbItem = v;

                        var dataRes = new TableSync();
                        dataRes.codice = dbItem.vco_codice;
                        dataRes.ex = null;

                        try
                        {
                            object cnt = null;

                            // Each record is written on its own with DB_BULK_INS and
                            // useTransaction set to false, so records already written stay written
                            // when a later one fails.
                            DbUtils.SqlWrite<VariaCodiciDb, object>(ref dbcmd, VariaCodiciDb.Write, DbMessage.DB_BULK_INS, ref dbItem, ref cnt, useTransaction: false);
                        }
                        catch (RsaException sex)
                        {
                            // Errors from a single record are stored in its result and not thrown,
                            // so one bad record does not stop the rest of the batch.
                            dataRes.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, sex.GetError(), sex.Message, sex.GetStackTrace());
                        }
                        catch (OdbcException oex)
                        {
                            int nativeErrorCode = 0;
                            if (oex.Errors.Count > 0)
                                nativeErrorCode = oex.Errors[0].NativeError;
                            dataRes.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErrorCode, oex.Message, oex.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            dataRes.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }
                        finally
                        {
                            // Running in finally adds the result whether the write succeeded or
                            // failed.
                            if (dataJson.Data == null)
                                dataJson.Data = new List<TableSync>();

                            dataJson.Data.Add(dataRes);
                            dataJson.RecordsTotal++;
                        }
                    }

                    db.Close();

                    return dataJson;
                }
            }
            catch (RsaException sex)
            {
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, sex.GetError(), sex.Message, sex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException oex)
            {
                int nativeErrorCode = 0;
                if (oex.Errors.Count > 0)
                    nativeErrorCode = oex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErrorCode, oex.Message, oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        public FacileJson<VariaCodiciDb> Post([FromBody] FacileJson<VariaCodiciDb> value)
        {
            // Post requires the same envelope checks as PostFromSync; any vco_codice the client
            // supplies is overwritten with a generated key.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection db = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    db.Open();

                    OdbcCommand dbcmd = new OdbcCommand();
                    dbcmd.Connection = db;

                    var dataJson = new FacileJson<VariaCodiciDb>();

                    // The highest existing key is read once, with COALESCE giving 0 on an empty
                    // table, and later keys are generated from it in memory.
                    dbcmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(vco_codice),0) FROM admin.varcodart");
                    var maxCode = Convert.ToInt64(dbcmd.ExecuteScalar());

                    foreach (VariaCodiciDb v in value.Data)
                    {
                        object cnt = null;
                        var dbItem = v;
                        // Keys follow on from that value: with MAX 41, the first record written
                        // gets 42 and the next 43. Skipped records do not advance the counter.
                        dbItem.vco_codice = 1 + (int)maxCode;
                        // Both codes are uppercased and trimmed before the checks and the write; a
                        // null code stays null.
                        dbItem.vco_old_codice = dbItem.vco_old_codice?.ToUpper().Trim();
                        dbItem.vco_new_codice = dbItem.vco_new_codice?.ToUpper().Trim();

                        // A blank old code rejects the request with 400 only when a single record
                        // was sent; in a batch of several, such a record is silently skipped and
                        // left out of the response.
                        if (string.IsNullOrWhiteSpace(dbItem.vco_old_codice))
                        {
                            if (value.Data.Count == 1)
                            {
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Vecchio codice vuoto");
                            }
                        }
                        else
                        {
                            // This SqlWrite overload takes no command, so the insert does not go
                            // through the connection opened above, which is used only for the MAX
                            // query.
                            DbUtils.SqlWrite<VariaCodiciDb, object>(VariaCodiciDb.Write, DbMessage.DB_INSERT, ref dbItem, ref cnt);

                            // maxCode is read back from the written item, so the next record's key
                            // follows whatever key this one ended up with.
                            maxCode = dbItem.vco_codice;

                            if (dataJson.Data == null)
                                dataJson.Data = new List<VariaCodiciDb>();

                            dataJson.Data.Add(dbItem);
                            dataJson.RecordsTotal++;
                        }
                    }

                    db.Close();

                    return dataJson;
                }
            }
            catch (RsaException sex)
            {
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, sex.GetError(), sex.Message, sex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException oex)
            {
                int nativeErrorCode = 0;
                if (oex.Errors.Count > 0)
                    nativeErrorCode = oex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErrorCode, oex.Message, oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        public FacileJson<VariaCodiciDb> Put(int id, [FromBody] FacileJson<VariaCodiciDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            // Put accepts exactly one record; the count must also match RecordsTotal, checked just
            // before.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                var data = value.Data[0];

                // The id in the URL must equal the record's vco_codice, so the route cannot be
                // used to update a different record.
                if (data.vco_codice != id)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                else
                {
                    var dataJson = new FacileJson<VariaCodiciDb>();
                    var dbItem = data;
                    dbItem.vco_old_codice = dbItem.vco_old_codice?.ToUpper().Trim();
                    dbItem.vco_new_codice = dbItem.vco_new_codice?.ToUpper().Trim();

                    if (string.IsNullOrWhiteSpace(dbItem.vco_old_codice))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Vecchio Codice vuoto");
                    }
                    else
                    {
                        object cnt = null;

                        // The update uses the same command-less SqlWrite overload as Post; Put
                        // itself opens no connection.
                        DbUtils.SqlWrite<VariaCodiciDb, object>(VariaCodiciDb.Write, DbMessage.DB_UPDATE, ref dbItem, ref cnt);

                        if (dataJson.Data == null)
                            dataJson.Data = new List<VariaCodiciDb>();

                        dataJson.Data.Add(dbItem);
                        dataJson.RecordsTotal++;

                        return dataJson;
                    }
                }
            }
            catch (RsaException sex)
            {
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, sex.GetError(), sex.Message, sex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException oex)
            {
                int nativeErrorCode = 0;
                if (oex.Errors.Count > 0)
                    nativeErrorCode = oex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErrorCode, oex.Message, oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// Patch accepts a loosely typed body and merges it into the stored record, so the client
        /// sends only the fields it wants to change.
        /// </summary>
        public FacileJson<VariaCodiciDb> Patch(int id, [FromBody] GenericJson value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");

            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            try
            {
                using (OdbcConnection db = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    db.Open();

                    OdbcCommand dbcmd = new OdbcCommand();
                    dbcmd.Connection = db;

                    var dataJson = new FacileJson<VariaCodiciDb>();

                    var dbItem = new VariaCodiciDb();

                    // The current row is loaded first, and a missing id gives 404 before any field
                    // is mapped.
                    bool srcResult = VariaCodiciDb.Search(ref dbcmd, id, ref dbItem);
                    if (!srcResult)
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    // MapField copies the values of the first generic item onto the loaded record,
                    // and fields not sent keep their stored values.
                    DbUtils.MapField(ref dbItem, value.Data[0]);

                    // Restituisce eccezione se codice non corrisponde
                    if (dbItem.vco_codice != id)
                    {
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                    }

                    dbItem.vco_old_codice = dbItem.vco_old_codice?.ToUpper().Trim();
                    dbItem.vco_new_codice = dbItem.vco_new_codice.ToUpper().Trim();

                    // As in Put, a blank old code after trimming refuses the update with 400.
                    if (string.IsNullOrWhiteSpace(dbItem.vco_old_codice))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Vecchio Codice vuoto");
                    }
                    else
                    {
                        object cnt = null;

                        // Unlike Put, the update goes through the command opened here, on the same
                        // connection the record was loaded with.
                        DbUtils.SqlWrite<VariaCodiciDb, object>(ref dbcmd, VariaCodiciDb.Write, DbMessage.DB_UPDATE, ref dbItem, ref cnt);

                        if (dataJson.Data == null)
                            dataJson.Data = new List<VariaCodiciDb>();

                        dataJson.Data.Add(dbItem);
                        dataJson.RecordsTotal++;

                        db.Close();

                        return dataJson;
                    }

                }

            }
            catch (RsaException sex)
            {
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, sex.GetError(), sex.Message, sex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException oex)
            {
                int nativeErrorCode = 0;
                if (oex.Errors.Count > 0)
                    nativeErrorCode = oex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErrorCode, oex.Message, oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }

        /// <summary>
        /// Delete loads the record first so that a missing id gives 404, and then deletes it
        /// through SqlWrite with DB_DELETE; it returns no body.
        /// </summary>
        public void Delete(int id)
        {
            try
            {
                using (OdbcConnection db = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    db.Open();

                    OdbcCommand dbcmd = new OdbcCommand();
                    dbcmd.Connection = db;

                    VariaCodiciDb dbItem = new VariaCodiciDb();

                    bool srcResult = VariaCodiciDb.Search(ref dbcmd, id, ref dbItem);
                    if (!srcResult)
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    object cnt = null;

                    DbUtils.SqlWrite<VariaCodiciDb, object>(ref dbcmd, VariaCodiciDb.Write, DbMessage.DB_DELETE, ref dbItem, ref cnt);
                }
            }
            catch (RsaException sex)
            {
                // An RsaException whose ErrorCode equals CancelErr becomes 403 instead of 500, so
                // the client can tell a refused delete apart from a failure.
                if (sex.ErrorCode == RsaException.CancelErr)
                {
                    var perr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, sex.GetError(), sex.Message, sex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, perr);
                }
                else
                {
                    var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, sex.GetError(), sex.Message, sex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
                }
            }
            catch (OdbcException oex)
            {
                int nativeErrorCode = 0;
                if (oex.Errors.Count > 0)
                    nativeErrorCode = oex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErrorCode, oex.Message, oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }
    
        /// <summary>
        /// maxvar caps how many pending changes one call processes (default 50), so repeated calls
        /// work through a long backlog in batches.
        /// </summary>
        [HttpPost]
        [Route("api/variacodici/applica")]
        [Route("api/variacodici/applica/{maxvar}")]
        public FacileJson<int> ApplicaVariazioni(int maxvar = 50)
        {
            try
            {
                using (OdbcConnection db = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    db.Open();

                    OdbcCommand dbcmd = new OdbcCommand();
                    dbcmd.Connection = db;

                    List<VariaCodiciDb> variazioni = new List<VariaCodiciDb>();

                    // Only rows not yet applied (vco_applicato null) are selected, in key order,
                    // with maxvar passed as the limit and 0 as the offset.
                    dbcmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.varcodart WHERE vco_applicato IS NULL ORDER BY vco_codice", maxvar, 0);
                    dbcmd.Parameters.Clear();

                    OdbcDataReader dbrd = dbcmd.ExecuteReader();
                    // All pending rows are read into a list and the reader is closed before the
                    // loop, because the same command object is reused for the deletes and updates
                    // that follow.
                    while (dbrd.Read())
                    {
                        VariaCodiciDb variazione = new VariaCodiciDb();
                        DbUtils.SqlRead(ref dbrd, ref variazione);
                        variazioni.Add(variazione);
                    }
                    dbrd.Close();

                    int records = 0;

                    foreach(var v in variazioni)
                    {
                        // A blank new code means the old code is removed: every artanag row whose
                        // ana_codice equals the old code is deleted.
                        if (string.IsNullOrWhiteSpace(v.vco_new_codice))
                        {
                            dbcmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.artanag WHERE ana_codice = ?");
                            dbcmd.Parameters.Clear();
                            // A null old code is sent as DBNull.Value; an "= ?" comparison with
                            // NULL matches no rows in SQL.
                            dbcmd.Parameters.Add("codice", OdbcType.VarChar).Value = (object)v.vco_old_codice ?? DBNull.Value;
                            dbcmd.ExecuteNonQuery();
                            // A delete adds exactly 1 to the counter, however many artanag rows it
                            // removed.
                            records++;
                        }
                        else
                        {
                            // Otherwise the code change is left to ArtAnagDb.VariaCodice on the
                            // same command, and its return value is added to the counter.
                            records += ArtAnagDb.VariaCodice(ref dbcmd, v.vco_old_codice, v.vco_new_codice);
                        }
                        // Each change is stamped with the current time after it is applied, so the
                        // next call no longer selects it.
                        dbcmd.CommandText = DbUtils.QueryAdapt("UPDATE admin.varcodart SET vco_applicato = ? WHERE vco_codice = ?");
                        dbcmd.Parameters.Clear();
                        dbcmd.Parameters.Add("applicato", OdbcType.DateTime).Value = DateTime.Now;
                        dbcmd.Parameters.Add("codice", OdbcType.Int).Value = v.vco_codice;
                        dbcmd.ExecuteNonQuery();
                        // The stamp also counts 1. Example: one delete plus one rename for which
                        // VariaCodice returns 3 gives 1+1+3+1 = 6.
                        records++;
                    }

                    db.Close();

                    // The reply holds a single integer, the counter, with RecordsTotal fixed at 1.
                    var data = new FacileJson<int>();
                    data.Data = new List<int>();
                    data.Data.Add(records);
                    data.RecordsTotal = 1;
                    return data;
                }
            }
            catch (RsaException sex)
            {
                var err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, sex.GetError(), sex.Message, sex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (OdbcException oex)
            {
                int nativeErrorCode = 0;
                if (oex.Errors.Count > 0)
                    nativeErrorCode = oex.Errors[0].NativeError;
                var err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeErrorCode, oex.Message, oex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
            catch (HttpResponseException hex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hex.GetType().FullName + ": " + hex.Message + "\n" + hex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }
    }
}
