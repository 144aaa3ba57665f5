/*
 * Exposes the admin.banche1 table over HTTP. It supports paged reads with search and sorting,
 * incremental export and bulk import for synchronisation, and single-record insert, replace,
 * partial update and delete. Each action either opens its own ODBC connection or delegates to
 * BancheDb.Search and DbUtils.SqlWrite. Results come back in a FacileJson envelope whose
 * RecordsTotal counts the records in Data. Rsa, ODBC and other exceptions become 500 responses
 * with an RsaResponse body, while HttpResponseExceptions raised inside the try blocks are logged
 * and rethrown unchanged. Blank and Post both derive new codes from MAX(ban_codice) plus one.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller {
    /// <summary>
    /// CORS is opened to every origin, header and method for all actions of this controller.
    /// CreateHttpResponseException is not declared here and is called unqualified, so it comes from
    /// the base class.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class BancheController : RsaApiController {

        /// <summary>
        /// Proposes the next free code without inserting anything. The aggregate query without
        /// GROUP BY returns exactly one row, so Data holds one record whose only assigned field is
        /// ban_codice. Example: a highest code of 41 gives 42, and an empty table gives COALESCE 0,
        /// so 1. Two callers asking at the same time receive the same number.
        /// </summary>
        [HttpGet]
        public FacileJson<BancheDb> Blank(){
            try {
                // Each action opens and disposes its own connection; nothing database-related is
                // kept between requests.
                using (OdbcConnection MyConnection = new OdbcConnection(DbUtils.GetConnectionString())) {
                    FacileJson<BancheDb> Risposta = new FacileJson<BancheDb>();
                    MyConnection.Open();
                    OdbcCommand SqlCommand = new OdbcCommand();
                    SqlCommand.Connection = MyConnection;
                    // QueryAdapt receives 0, 0 as its paging arguments here, as it does for every
                    // unpaged query in this controller.
                    SqlCommand.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(ban_codice),0) as codice FROM admin.banche1", 0, 0);
                    OdbcDataReader Leggi = SqlCommand.ExecuteReader();
                    while (Leggi.Read()) {
                        BancheDb Obj = new BancheDb();
                        Obj.ban_codice = 1 + Leggi.GetInt32(Leggi.GetOrdinal("codice"));
                        if (Risposta.Data == null) {
                            Risposta.Data = new List<BancheDb>();
                        }
                        Risposta.Data.Add(Obj);
                        Risposta.RecordsTotal++;
                    }
                    Leggi.Close();
                    MyConnection.Close();
                    return Risposta;
                }
            } catch (RsaException exr) {
                RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (OdbcException exd) {
                // The code reported is the NativeError of the first driver error; an OdbcException
                // with an empty Errors collection reports 0.
                int err = 0;
                if (exd.Errors.Count > 0) {
                    err = exd.Errors[0].NativeError;
                }
                RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exd.Message, exd.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (HttpResponseException exh) {
                // This handler sits before the generic Exception handler, so a response already
                // built with its own status reaches the client as it is instead of being rewrapped
                // as 500. It is only logged here.
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            } catch (Exception ex) {
                RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            }
        }

        /// <summary>
        /// Returns a page of rows whose code is above 0. Results can be narrowed by a
        /// caller-supplied SQL condition and a text search, and sorted by an order-by list. When
        /// inlinecount is true, a separate COUNT with the same WHERE clause runs first and its
        /// result replaces RecordsTotal. Otherwise RecordsTotal is the number of rows returned.
        /// </summary>
        [HttpGet]
        [Route("api/banche/get")]
        public FacileJson<BancheDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false) {
            try {
                // The filter is concatenated into the SQL text as written, so it is screened with
                // SqlDangerCheck before any connection is opened. A hit raises RsaException, which
                // the handler below reports as 500.
                if (filter.SqlDangerCheck()) {
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                }
                using (OdbcConnection MyConnection = new OdbcConnection(DbUtils.GetConnectionString())) {
                    FacileJson<BancheDb> Risposta = new FacileJson<BancheDb>();
                    MyConnection.Open();
                    OdbcCommand SqlCommand = new OdbcCommand();
                    SqlCommand.Connection = MyConnection;
                    // The search text is upper-cased and passed through SqlQuote once. The same
                    // literal is then reused for all four LIKE comparisons in both queries, and a
                    // blank search adds no condition.
                    string SearchString = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote();
                    long Totale = 0;
                    if (inlinecount) {
                        string SqlCount = "SELECT COUNT(*) FROM admin.banche1";
                        // This WHERE clause must stay identical to the one built for the data
                        // query below, or the inline count and the returned rows will disagree.
                        if (string.IsNullOrWhiteSpace(filter)) {
                            SqlCount += " WHERE ban_codice > 0";
                        } else {
                            SqlCount += " WHERE ban_codice > 0 AND (" + filter + ")";
                        }
                        if (!string.IsNullOrWhiteSpace(search)) {
                            // The numeric code is cast to VARCHAR(15) and trimmed so the same LIKE
                            // literal can match codes as well as description, address and city.
                            SqlCount += " AND (ban_desc LIKE " + SearchString + " OR ban_indirizzo LIKE " + SearchString + " OR ban_citta LIKE " + SearchString + " OR TRIM(CAST(ban_codice AS VARCHAR(15))) LIKE " + SearchString + ")";
                        }
                        SqlCommand.CommandText = DbUtils.QueryAdapt(SqlCount, 0, 0);
                        // Convert.ToInt64 accepts whichever numeric type the driver returns for
                        // COUNT(*).
                        Totale = Convert.ToInt64(SqlCommand.ExecuteScalar());
                    }

                    String Sql = "SELECT * FROM admin.banche1";
                    if (string.IsNullOrWhiteSpace(filter)) {
                        Sql += " WHERE ban_codice > 0";
                    } else {
                        Sql += " WHERE ban_codice > 0 AND (" + filter + ")";
                    }
                    if (!string.IsNullOrWhiteSpace(search)) {
                        Sql += " AND (ban_desc LIKE " + SearchString + " OR ban_indirizzo LIKE " + SearchString + " OR ban_citta LIKE " + SearchString + " OR TRIM(CAST(ban_codice AS VARCHAR(15))) LIKE " + SearchString + ")";
                    }
                    // With no orderby the rows come sorted by code, giving a fixed order across
                    // pages. A supplied list must pass IsOrderByList, or the request ends with
                    // 400, which the HttpResponseException handler passes through.
                    if (string.IsNullOrWhiteSpace(orderby)) {
                        Sql += " ORDER BY ban_codice";
                    } else {
                        if (!orderby.IsOrderByList()) {
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                        }
                        Sql += " ORDER BY " + orderby;
                    }
                    // top and skip reach QueryAdapt only for this query; the count above was built
                    // with 0, 0. Example: if this query returns 50 rows and the count returned
                    // 250, the response carries 50 records with RecordsTotal 250.
                    SqlCommand.CommandText = DbUtils.QueryAdapt(Sql, top, skip);
                    OdbcDataReader Leggi = SqlCommand.ExecuteReader();
                    while (Leggi.Read()) {
                        BancheDb Obj = new BancheDb();
                        // Each row gets its own BancheDb, passed through Initialize and then
                        // SqlRead; GetForSync skips the Initialize step.
                        DbUtils.Initialize(ref Obj);
                        DbUtils.SqlRead(ref Leggi, ref Obj);
                        // Data is created on the first row, so an empty result returns Data as
                        // null with RecordsTotal 0, not an empty list. Blank, Get, GetForSync and
                        // Post follow the same pattern.
                        if (Risposta.Data == null) {
                            Risposta.Data = new List<BancheDb>();
                        }
                        Risposta.Data.Add(Obj);
                        Risposta.RecordsTotal++;
                    }
                    Leggi.Close();
                    MyConnection.Close();
                    // RecordsTotal is overwritten only after the loop, so it keeps the counted
                    // rows when inlinecount is false.
                    if (inlinecount) {
                        Risposta.RecordsTotal = Totale;
                    }
                    return Risposta;
                }
            } catch (RsaException exr) {
                RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (OdbcException exd) {
                int err = 0;
                if (exd.Errors.Count > 0) {
                    err = exd.Errors[0].NativeError;
                }
                RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exd.Message, exd.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (HttpResponseException exh) {
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            } catch (Exception ex) {
                RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            }
        }

        /// <summary>
        /// Looks up one bank by code through BancheDb.Search, which receives a null command by
        /// reference. A missing code is not an error here: the call returns normally with Data null
        /// and RecordsTotal 0. Patch and Delete, by contrast, turn a failed search into 404.
        /// </summary>
        [HttpGet]
        [Route("api/banche/get/{codice}")]
        public FacileJson<BancheDb> Get(int codice){
            try {
                FacileJson<BancheDb> Risposta = new FacileJson<BancheDb>();
                BancheDb Obj = new BancheDb();
                OdbcCommand SqlCommand = null;
                // Search fills Obj through its ref argument, and the record is added only when
                // Search reports success.
                if (BancheDb.Search(ref SqlCommand, codice, ref Obj)) {
                    if (Risposta.Data == null) {
                        Risposta.Data = new List<BancheDb>();
                    }
                    Risposta.Data.Add(Obj);
                    Risposta.RecordsTotal++;
                }
                return Risposta;
            } catch (RsaException exr) {
                RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (OdbcException exd) {
                int err = 0;
                if (exd.Errors.Count > 0) {
                    err = exd.Errors[0].NativeError;
                }
                RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exd.Message, exd.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (HttpResponseException exh) {
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            } catch (Exception ex) {
                RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            }
        }

        /// <summary>
        /// Exports rows for a synchronising client. With a date, only rows whose ban_last_update is
        /// at or after it are returned, ordered ascending by that column, so the last record of a
        /// page holds the latest timestamp on it. Without a date, every row comes back ordered by
        /// code, including codes of 0 or below that GetList leaves out. limit and offset are the
        /// paging arguments given to QueryAdapt.
        /// </summary>
        [HttpGet]
        [Route("api/banche/getforsync")]
        [Route("api/banche/getforsync/{limit}")]
        [Route("api/banche/getforsync/{limit}/{offset}")]
        [Route("api/banche/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<BancheDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null) {
            try {
                using (OdbcConnection MyConnection = new OdbcConnection(DbUtils.GetConnectionString())) {
                    FacileJson<BancheDb> Risposta = new FacileJson<BancheDb>();
                    MyConnection.Open();
                    OdbcCommand SqlCommand = new OdbcCommand();
                    SqlCommand.Connection = MyConnection;
                    // The date is bound as an OdbcType.DateTime value through the positional ?
                    // placeholder rather than written into the SQL. Parameters is cleared first so
                    // exactly one value is bound.
                    if (data != null) {
                        SqlCommand.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.banche1 WHERE ban_last_update >= ? ORDER BY ban_last_update", limit, offset);
                        SqlCommand.Parameters.Clear();
                        SqlCommand.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    } else {
                        SqlCommand.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.banche1 ORDER BY ban_codice", limit, offset);
                        SqlCommand.Parameters.Clear();
                    }
                    OdbcDataReader Leggi = SqlCommand.ExecuteReader();
                    while (Leggi.Read()) {
                        BancheDb Obj = new BancheDb();
                        // There is no Initialize call here, unlike GetList, so any field that
                        // SqlRead leaves unset keeps the value new BancheDb() gave it.
                        DbUtils.SqlRead(ref Leggi, ref Obj);
                        if (Risposta.Data == null) {
                            Risposta.Data = new List<BancheDb>();
                        }
                        Risposta.Data.Add(Obj);
                        Risposta.RecordsTotal++;
                    }
                    Leggi.Close();
                    MyConnection.Close();
                    return Risposta;
                }
            } catch (RsaException exr) {
                RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (OdbcException exd) {
                int err = 0;
                if (exd.Errors.Count > 0) {
                    err = exd.Errors[0].NativeError;
                }
                RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exd.Message, exd.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (HttpResponseException exh) {
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            } catch (Exception ex) {
                RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            }
        }

        /// <summary>
        /// Bulk-imports records sent by a synchronising client with DB_BULK_INS, keeping their
        /// codes as supplied instead of renumbering them as Post does. Each record is handled on
        /// its own: it yields a TableSync entry holding its code and, when its write threw, the
        /// error in ex. One failing row therefore does not stop the rest.
        /// </summary>
        [HttpPost]
        [Route("api/banche/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<BancheDb> value) {
            // These body checks run before the try block, so their 400 responses bypass the
            // logging handler. RecordsTotal must equal the number of records actually sent; for
            // example, RecordsTotal 3 with two items is rejected.
            if (value == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            try {
                using (OdbcConnection MyConnection = new OdbcConnection(DbUtils.GetConnectionString())) {
                    FacileJson<TableSync> Risposta = new FacileJson<TableSync>();
                    MyConnection.Open();
                    OdbcCommand SqlCommand = new OdbcCommand();
                    SqlCommand.Connection = MyConnection;
                    // One SqlCommand on the open connection is passed by reference to every
                    // SqlWrite call in the loop.
                    foreach (BancheDb Rec in value.Data) {
                        BancheDb Obj = Rec;
                        TableSync Sync = new TableSync();
                        Sync.codice = Obj.ban_codice;
                        try {
                            object retObj = null;
                            // retObj is only an output slot for SqlWrite; its value is not read
                            // afterwards.
                            DbUtils.SqlWrite(ref SqlCommand, BancheDb.Write, DbMessage.DB_BULK_INS, ref Obj, ref retObj);
                        } catch (RsaException exr) {
                            Sync.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                        } catch (OdbcException exd) {
                            int err = 0;
                            if (exd.Errors.Count > 0) {
                                err = exd.Errors[0].NativeError;
                            }
                            Sync.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exd.Message, exd.StackTrace);
                        } catch (Exception ex) {
                            Sync.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        } finally {
                            if (Risposta.Data == null) {
                                Risposta.Data = new List<TableSync>();
                            }
                            Risposta.Data.Add(Sync);
                            Risposta.RecordsTotal++;
                        }
                    }
                    MyConnection.Close();
                    return Risposta;
                }
            } catch (RsaException exr) {
                RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (OdbcException exd) {
                int err = 0;
                if (exd.Errors.Count > 0) {
                    err = exd.Errors[0].NativeError;
                }
                RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exd.Message, exd.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (HttpResponseException exh) {
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            } catch (Exception ex) {
                RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            }
        }

        /// <summary>
        /// Inserts new banks and assigns their codes itself. MAX(ban_codice) is read once, each
        /// record gets the last known code plus one, and after a write that record's code becomes
        /// the base for the next. Example: with a highest code of 7 and three records where the
        /// second has a blank description, the first and third get 8 and 9. The blank one is
        /// skipped and left out of the response.
        /// </summary>
        public FacileJson<BancheDb> Post([FromBody] FacileJson<BancheDb> value) {
            // Same envelope checks as PostFromSync, again made outside the try block.
            if (value == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            try {
                using (OdbcConnection MyConnection = new OdbcConnection(DbUtils.GetConnectionString())) {
                    FacileJson<BancheDb> Risposta = new FacileJson<BancheDb>();
                    MyConnection.Open();
                    OdbcCommand SqlCommand = new OdbcCommand();
                    SqlCommand.Connection = MyConnection;
                    SqlCommand.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(ban_codice),0) FROM admin.banche1", 0, 0);
                    // COALESCE turns an empty table into 0, so the first inserted record then
                    // receives code 1.
                    long id = Convert.ToInt64(SqlCommand.ExecuteScalar());
                    foreach (BancheDb Rec in value.Data) {
                        object retObj = null;
                        BancheDb Obj = Rec;
                        // Any incoming ban_codice is overwritten, including on records later
                        // skipped for a blank description.
                        Obj.ban_codice = 1 + (int)id;
                        // The description is trimmed and upper-cased before the emptiness test, so
                        // a null or spaces-only description counts as blank.
                        Obj.ban_desc = (Obj.ban_desc ?? string.Empty).ToUpper().Trim();
                        if (string.IsNullOrWhiteSpace(Obj.ban_desc)) {
                            // A blank description fails the request with 400 only when it is the
                            // sole record; inside a larger batch that record is dropped without an
                            // error.
                            if (value.Data.Count == 1) {
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            }
                        } else {
                            DbUtils.SqlWrite(BancheDb.Write, DbMessage.DB_INSERT, ref Obj, ref retObj);
                            // Reading ban_codice back after the write means any code SqlWrite sets
                            // through its ref argument becomes the base for the next record.
                            id = Obj.ban_codice;
                            if (Risposta.Data == null) {
                                Risposta.Data = new List<BancheDb>();
                            }
                            Risposta.Data.Add(Obj);
                            Risposta.RecordsTotal++;
                        }
                    }
                    MyConnection.Close();
                    return Risposta;
                }
            } catch (RsaException exr) {
                RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (OdbcException exd) {
                int err = 0;
                if (exd.Errors.Count > 0) {
                    err = exd.Errors[0].NativeError;
                }
                RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exd.Message, exd.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (HttpResponseException exh) {
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            } catch (Exception ex) {
                RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            }
        }

        /// <summary>
        /// Replaces the bank identified by id with the single record in the body, using DB_UPDATE.
        /// The body must hold exactly one record, its ban_codice must equal id, and its trimmed,
        /// upper-cased description must not be empty; each failed check gives 400. The record is
        /// written as sent, whereas Patch starts from the stored row.
        /// </summary>
        public FacileJson<BancheDb> Put(int id, [FromBody] FacileJson<BancheDb> value) {
            if (value == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            // Besides matching RecordsTotal, the body must carry exactly one record, so an empty
            // list is rejected here as well.
            if (value.Data.Count != 1) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }
            try {
                FacileJson<BancheDb> Risposta = new FacileJson<BancheDb>();
                BancheDb Obj = value.Data[0];
                // This check is raised inside the try block, so its 400 is logged by the
                // HttpResponseException handler and then rethrown unchanged.
                if (Obj.ban_codice != id) {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                Obj.ban_desc = (Obj.ban_desc ?? string.Empty).ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(Obj.ban_desc)) {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }
                object retObj = null;
                DbUtils.SqlWrite(BancheDb.Write, DbMessage.DB_UPDATE, ref Obj, ref retObj);
                if (Risposta.Data == null) {
                    Risposta.Data = new List<BancheDb>();
                }
                Risposta.Data.Add(Obj);
                Risposta.RecordsTotal++;
                return Risposta;
            } catch (RsaException exr) {
                RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (OdbcException exd) {
                int err = 0;
                if (exd.Errors.Count > 0) {
                    err = exd.Errors[0].NativeError;
                }
                RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exd.Message, exd.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (HttpResponseException exh) {
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            } catch (Exception ex) {
                RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            }
        }

        /// <summary>
        /// Performs a partial update. The stored row for id is loaded first, and a missing row
        /// gives 404. The single incoming GenericJson record is then applied onto it with MapField.
        /// The merged object is validated, written with DB_UPDATE and returned in the response.
        /// </summary>
        public FacileJson<BancheDb> Patch(int id, [FromBody] GenericJson value) {
            if (value == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            if (value.Data.Count != 1) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }
            try {
                FacileJson<BancheDb> Risposta = new FacileJson<BancheDb>();
                BancheDb NewObj = new BancheDb();
                OdbcCommand SqlCommand = null;
                // SqlCommand starts as null and is passed by reference, the same calling pattern
                // Get and Delete use with Search.
                if (!BancheDb.Search(ref SqlCommand, id, ref NewObj)) {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                DbUtils.MapField(ref NewObj, value.Data[0]);
                // This check runs after mapping, so incoming data that leaves ban_codice different
                // from id is rejected with 400.
                if (NewObj.ban_codice != id) {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                // The description is normalised after the merge, so the trim, upper-case and
                // emptiness check applies to whichever description the merged record ends up with.
                NewObj.ban_desc = (NewObj.ban_desc ?? string.Empty).ToUpper().Trim();
                if (string.IsNullOrWhiteSpace(NewObj.ban_desc)) {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }
                object retObj = null;
                DbUtils.SqlWrite(BancheDb.Write, DbMessage.DB_UPDATE, ref NewObj, ref retObj);
                if (Risposta.Data == null) {
                    Risposta.Data = new List<BancheDb>();
                }
                Risposta.Data.Add(NewObj);
                Risposta.RecordsTotal++;
                return Risposta;
            } catch (RsaException exr) {
                RsaResponse er = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (OdbcException exd) {
                int err = 0;
                if (exd.Errors.Count > 0) {
                    err = exd.Errors[0].NativeError;
                }
                RsaResponse er = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, exd.Message, exd.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            } catch (HttpResponseException exh) {
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            } catch (Exception ex) {
                RsaResponse er = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, er);
            }
        }

        /// <summary>
        /// Deletes the bank with code id once BancheDb.Search confirms it exists, and answers 404
        /// otherwise. Nothing is returned on success.
        /// </summary>
        public void Delete(int id) {
            try {
                BancheDb NewObj = new BancheDb();
                OdbcCommand SqlCommand = null;
                if (!BancheDb.Search(ref SqlCommand, id, ref NewObj)) {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                object retObj = null;
                DbUtils.SqlWrite(BancheDb.Write, DbMessage.DB_DELETE, ref NewObj, ref retObj);
            } catch (RsaException exr) {
                RsaResponse err;
                // An RsaException carrying CancelErr becomes 403 Forbidden; any other RsaException
                // becomes 500, as in the other actions.
                if (exr.ErrorCode == RsaException.CancelErr) {
                    err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, err);
                }
                err = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exr.GetError(), exr.Message, exr.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            } catch (OdbcException exd) {
                int error = 0;
                if (exd.Errors.Count > 0) {
                    error = exd.Errors[0].NativeError;
                }
                RsaResponse err = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, exd.Message, exd.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            } catch (HttpResponseException exh) {
                Log.Error("Generata HttpResponseException non gestita : " + exh.GetType().FullName + ": " + exh.Message + "\n" + exh.StackTrace + "\n\n");
                throw;
            } catch (Exception ex) {
                RsaResponse err = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, err);
            }
        }
    }
}
