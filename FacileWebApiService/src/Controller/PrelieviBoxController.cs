/*
 * Serves create, read, update and delete calls over HTTP for rows of the admin.prelebox table,
 * reached through ODBC and returned inside FacileJson envelopes where each row added to Data also
 * bumps RecordsTotal. Reads either open their own connection and fill each row with
 * DbUtils.Initialize then DbUtils.SqlRead, or look up one code through PrelieviBoxDb.Search.
 * Writes go through DbUtils.SqlWrite with PrelieviBoxDb.Write and a DB_INSERT, DB_UPDATE or
 * DB_DELETE message. Post assigns new codes itself by reading the highest stored prl_codice and
 * counting up from it. Every action shares the same catch chain, which turns RSA, ODBC and other
 * failures into a 500 carrying an RsaResponse, while an HttpResponseException is logged and
 * rethrown unchanged.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using System.Web.Http;
using System.Data.Odbc;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;

namespace FacileWebApiService.Controller {
    /// <summary>
    /// Allows cross-origin calls from any origin, with any header and any method; the base
    /// RsaApiController supplies CreateHttpResponseException, which every action uses to build its
    /// error replies.
    /// </summary>
    [EnableCors( "*", "*", "*")]
    public class PrelieviBoxController : RsaApiController {

// GET blank DETAIL
[HttpGet]
                public FacileJson<PrelieviBoxDb> Blank() {
	// Returns a one-row envelope holding a newly constructed PrelieviBoxDb with no fields set;
	// nothing is read from the database.
	try {
                    FacileJson<PrelieviBoxDb> risultato = new FacileJson<PrelieviBoxDb>();
                    PrelieviBoxDb row = new PrelieviBoxDb {
                    };
                    // The list is created only if the FacileJson constructor left Data null, the
                    // same guard every action uses before its first Add.
                    if (risultato.Data == null) risultato.Data = new List<PrelieviBoxDb>();
                    risultato.Data.Add(row);
                    // RecordsTotal is set to 1 to match the single row added above; Post, Put and
                    // Patch reject envelopes where Data.Count and RecordsTotal disagree.
                    risultato.RecordsTotal = 1;
                    return risultato;
                } catch (RsaException ex) {
                    // An RsaException keeps its own error code and stack trace in the response
                    // body; the HTTP status is 500 whatever that code is.
                    RsaResponse resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                } catch (OdbcException ex) {
                    int iCodice = 0;
                    // ODBC failures report the native error number of the first entry in the
                    // driver's error collection, or 0 when the collection is empty.
                    if (ex.Errors.Count > 0) iCodice = ex.Errors[0].NativeError;
                    RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, iCodice, ex.Message, ex.StackTrace);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                } catch (HttpResponseException ex) {
                    // This catch sits before the general Exception catch so that an
                    // HttpResponseException raised inside the try, such as a 400 or 404 built by
                    // the action, is logged and rethrown with its own status instead of being
                    // rewrapped as a 500.
                    Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                    throw;
                } catch (Exception ex) {
                    // Any other failure is reported with code 0 plus its message and stack trace.
                    RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                }
            }
// GET LIST
            public FacileJson<PrelieviBoxDb> Get() {
                // Lists every row whose prl_codice is greater than zero, in whatever order the
                // database returns them, since the query has no ORDER BY.
                try {
                    // The using block disposes the connection even when a read throws; the
                    // explicit Close calls below cover the normal path.
                    using (OdbcConnection dbConn = new OdbcConnection(DbUtils.GetConnectionString())) {
                        FacileJson<PrelieviBoxDb> risultato = new FacileJson<PrelieviBoxDb>();
                        dbConn.Open();
                        OdbcDataReader dbReader = new OdbcCommand {
                            Connection = dbConn,
                            CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.prelebox WHERE prl_codice > 0")
                        }.ExecuteReader();
                        // Each fetched row gets a new PrelieviBoxDb, passed to DbUtils.Initialize
                        // and then filled from the current reader position by DbUtils.SqlRead.
                        // With no matching rows the loop never runs, so no list is created here
                        // and RecordsTotal is left as the constructor set it.
                        while (dbReader.Read()) {
                            PrelieviBoxDb row = new PrelieviBoxDb();
                            DbUtils.Initialize(ref row);
                            DbUtils.SqlRead(ref dbReader, ref row);
                            if (risultato.Data == null) risultato.Data = new List<PrelieviBoxDb>();
                            risultato.Data.Add(row);
                            risultato.RecordsTotal += 1;
                        }
                        // The reader is closed before the connection, and returning inside the
                        // using block still disposes the connection afterwards.
                        dbReader.Close();
                        dbConn.Close();
                        return risultato;
                    }
                } catch (RsaException ex) {
                    RsaResponse resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                } catch (OdbcException ex) {
                    int iCodice = 0;
                    if (ex.Errors.Count > 0) iCodice = ex.Errors[0].NativeError;
                    RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, iCodice, ex.Message, ex.StackTrace);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                } catch (HttpResponseException ex) {
                    Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                    throw;
                } catch (Exception ex) {
                    RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                }
            }

            // GET api/prelievibox/getprelievi/{anno}/{tipo}/{nDoc}/{asc}
            [HttpGet]
            [Route("api/prelievibox/getprelievi/{anno}/{tipo}/{nDoc}/{asc}")]
            public FacileJson<PrelieviBoxDb> GetPrelievi(int anno, short tipo, int nDoc, short asc) {
                try {
                    using (OdbcConnection dbConn = new OdbcConnection(DbUtils.GetConnectionString())) {
                        FacileJson<PrelieviBoxDb> risultato = new FacileJson<PrelieviBoxDb>();
                        // A year of 0 is replaced by dit_anno from DbUtils.GetImpoOptions, so the
                        // query then uses the configured year.
                        if (anno == 0) anno = DbUtils.GetImpoOptions().dit_anno;
                        dbConn.Open();
                        OdbcCommand cmd = new OdbcCommand {
                            Connection = dbConn
                        };
                        // asc only selects the sort: any nonzero value orders by prl_codice
                        // ascending, and 0 orders descending. The filter is the same in both texts
                        // and matches rows whose prl_anno is either 0 or the requested year.
                        if (asc != 0) {
                            cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.prelebox WHERE prl_anno IN (0, ?) AND prl_tipo = ? AND prl_n_doc = ? ORDER BY prl_codice");
                        } else {
                            cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.prelebox WHERE prl_anno IN (0, ?) AND prl_tipo = ? AND prl_n_doc = ? ORDER BY prl_codice DESC");
                        }
                        // ODBC binds ? placeholders by position, so these three parameters must be
                        // added in the order anno, tipo, nDoc used in the query text; the names
                        // given here play no part in binding. Example: getprelievi/0/3/15/1 with a
                        // configured year Y binds Y, 3 and 15, and returns rows of year 0 or Y,
                        // type 3, document 15, lowest code first.
                        cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
                        cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tipo;
                        cmd.Parameters.Add("@tipo", OdbcType.Int).Value = nDoc;
                        OdbcDataReader dbReader = cmd.ExecuteReader();
                        // The read loop works like the one in the list Get, including leaving Data
                        // untouched when nothing matches.
                        while (dbReader.Read()) {
                            PrelieviBoxDb row = new PrelieviBoxDb();
                            DbUtils.Initialize(ref row);
                            DbUtils.SqlRead(ref dbReader, ref row);
                            if (risultato.Data == null) risultato.Data = new List<PrelieviBoxDb>();
                            risultato.Data.Add(row);
                            risultato.RecordsTotal += 1;
                        }
                        dbReader.Close();
                        dbConn.Close();
                        return risultato;
                    }
                } catch (RsaException ex) {
                    RsaResponse resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                } catch (OdbcException ex) {
                    int iCodice = 0;
                    if (ex.Errors.Count > 0) iCodice = ex.Errors[0].NativeError;
                    RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, iCodice, ex.Message, ex.StackTrace);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                } catch (HttpResponseException ex) {
                    Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                    throw;
                } catch (Exception ex) {
                    RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                }
            }

            // GET detail
            public FacileJson<PrelieviBoxDb> Get(int id) {
                // Looks up one row by code through PrelieviBoxDb.Search; when Search returns false
                // the reply is a normal empty envelope rather than a 404, unlike Patch and Delete.
                try {
                    FacileJson<PrelieviBoxDb> risultato = new FacileJson<PrelieviBoxDb>();
                    PrelieviBoxDb row = new PrelieviBoxDb();
                    OdbcCommand dbCmd = null;
                    if (PrelieviBoxDb.Search(ref dbCmd, id, ref row)) {
                        if (risultato.Data == null) risultato.Data = new List<PrelieviBoxDb>();
                        risultato.Data.Add(row);
                        risultato.RecordsTotal += 1;
                    }
                    return risultato;
                } catch (RsaException ex) {
                    RsaResponse resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                } catch (OdbcException ex) {
                    int iCodice = 0;
                    if (ex.Errors.Count > 0) iCodice = ex.Errors[0].NativeError;
                    RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, iCodice, ex.Message, ex.StackTrace);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                } catch (HttpResponseException ex) {
                    Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                    throw;
                } catch (Exception ex) {
                    RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                }
            }

            // PREPARE new - salvataggio FACILE
            public FacileJson<PrelieviBoxDb> Post([FromBody]FacileJson<PrelieviBoxDb> value) {
                // These checks run outside the try, so their 400 replies skip the logging in the
                // HttpResponseException catch. RecordsTotal must equal the number of records sent.
                if (value == null) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value");
                if (value.Data == null) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value");
                if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

                try {
		            FacileJson<PrelieviBoxDb> risultato = new FacileJson<PrelieviBoxDb>();
                    // leggi ultimo codice di testa
                    using (OdbcConnection dbConn = new OdbcConnection(DbUtils.GetConnectionString())) {
                        dbConn.Open();
                        OdbcCommand dbCmd = new OdbcCommand {
                            Connection = dbConn
                        };
                        // iNew holds the highest code already in use; it stays 0 on an empty
                        // table, so the first inserted row then gets code 1.
                        int iNew = 0;
                        // Descending order puts the highest prl_codice first, and the loop reads
                        // only that first row before breaking out.
                        dbCmd.CommandText = DbUtils.QueryAdapt("SELECT prl_codice FROM admin.prelebox ORDER BY prl_codice DESC", 1);
                        var dbReader = dbCmd.ExecuteReader();
                        while (dbReader.Read()) {
                            iNew = dbReader.GetInt32(dbReader.GetOrdinal("prl_codice"));
                            break;
                        }
                        // The reader is closed here, before dbCmd and its connection are handed to
                        // SqlWrite for the inserts.
                        dbReader.Close();
                        foreach (PrelieviBoxDb record in value.Data) {
                            object oRet = null;
                            PrelieviBoxDb row = record;
                            // Codes sent by the client are overwritten, and each record gets one
                            // more than the last code assigned. Example: with a highest stored
                            // code of 41 and three records, the second with an empty article code,
                            // the first gets 42, the second is dropped and the third gets 43,
                            // because iNew advances only after a write.
                            row.prl_codice = 1 + iNew;
                            // Article and lot codes are uppercased and trimmed, with null treated
                            // as empty; the description is only trimmed.
                            row.prl_art = (row.prl_art ?? string.Empty).ToUpper().Trim();
                            row.prl_desc = row.prl_desc.Trim();
                            row.prl_lotto = (row.prl_lotto ?? string.Empty).ToUpper().Trim();

                            // A blank article code fails the whole request only when it is the
                            // sole record. In a larger batch that record is skipped, left out of
                            // the reply and uses up no code.
                            if (string.IsNullOrWhiteSpace(row.prl_art)) {
                                if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice Articolo vuoto");
                            } else {
                                // scrivi
                                DbUtils.SqlWrite(ref dbCmd, PrelieviBoxDb.Write, DbMessage.DB_INSERT, ref row, ref oRet);
                                // The next code follows whatever prl_codice the row holds after
                                // SqlWrite returns, since the row is passed by reference.
                                iNew = row.prl_codice;
                                // aggiungi al risultato
                                if (risultato.Data == null) risultato.Data = new List<PrelieviBoxDb>();
                                // The reply lists only the rows actually written, so its
                                // RecordsTotal can be smaller than the number of records sent.
                                risultato.Data.Add(row);
                                risultato.RecordsTotal += 1;
                            }
                        }
                        dbConn.Close();
                        return risultato;
                    }
                } catch (RsaException ex) {
                    RsaResponse resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                } catch (OdbcException ex) {
                    int iCodice = 0;
                    if (ex.Errors.Count > 0) iCodice = ex.Errors[0].NativeError;
                    RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, iCodice, ex.Message, ex.StackTrace);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                } catch (HttpResponseException ex) {
                    Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                    throw;
                } catch (Exception ex) {
                    RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                }

            }

            // PUT api/prelievibox/5
            public FacileJson<PrelieviBoxDb> Put(int id, [FromBody]FacileJson<PrelieviBoxDb> value) {
                // Put takes exactly one complete record and writes it as a DB_UPDATE; these
                // envelope checks run outside the try.
                if (value == null) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value");
                if (value.Data == null) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value");
                if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
                if (value.Data.Count != 1) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non valido");

                try {
		            FacileJson<PrelieviBoxDb> risultato = new FacileJson<PrelieviBoxDb>();
                    PrelieviBoxDb row = value.Data[0];
                    // The body's prl_codice must equal the id in the URL. This 400 is raised
                    // inside the try, so it passes through the HttpResponseException catch, is
                    // logged and keeps its status.
                    if (row.prl_codice != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                    row.prl_art = (row.prl_art ?? string.Empty).ToUpper().Trim();
                    row.prl_desc = (row.prl_desc ?? string.Empty).Trim();
                    row.prl_lotto = (row.prl_lotto ?? string.Empty).ToUpper().Trim();

                    // Unlike Post, an empty article code or description is always rejected here.
                    // The check runs after trimming, so a value made only of spaces also fails.
                    if (string.IsNullOrWhiteSpace(row.prl_art)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice Articolo vuoto");
                    if (string.IsNullOrWhiteSpace(row.prl_desc)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                    // scrivi
                    object oRet = null;
                    // This SqlWrite overload takes no command, and the method opens no connection
                    // of its own. The reply returns the row as sent, after normalisation, without
                    // reading it back.
                    DbUtils.SqlWrite(PrelieviBoxDb.Write, DbMessage.DB_UPDATE, ref row, ref oRet);

                    // aggiungi al risultato
                    if (risultato.Data == null) risultato.Data = new List<PrelieviBoxDb>();
                    risultato.Data.Add(row);
                    risultato.RecordsTotal += 1;
                    return risultato;
                } catch (RsaException ex) {
                    RsaResponse resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                } catch (OdbcException ex) {
                    int iCodice = 0;
                    if (ex.Errors.Count > 0) iCodice = ex.Errors[0].NativeError;
                    RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, iCodice, ex.Message, ex.StackTrace);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                } catch (HttpResponseException ex) {
                    Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                    throw;
                } catch (Exception ex) {
                    RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                }
            }

            // PATCH api/prelievibox/5
            public FacileJson<PrelieviBoxDb> Patch(int id, [FromBody]GenericJson value) {
                // Patch needs exactly one record; it loads the stored row, applies the sent values
                // to it, validates and writes the result, then reads it back.
                if (value == null) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null input value");
                if (value.Data == null) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Null Data value");
                if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
                if (value.Data.Count != 1) throw CreateHttpResponseException( HttpStatusCode.BadRequest, "Il numero di record non valido");

                try {
		            FacileJson<PrelieviBoxDb> risultato = new FacileJson<PrelieviBoxDb>();
                    PrelieviBoxDb row = new PrelieviBoxDb();
                    OdbcCommand dbCmd = null;
                    // A code that is not found gives a 404 before anything is mapped or written.
                    if (!PrelieviBoxDb.Search(ref dbCmd, id, ref row)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    // DbUtils.MapField receives the loaded row and the request's single record, so
                    // the id check, normalisation and validation below act on the row it leaves
                    // behind.
                    DbUtils.MapField(ref row, value.Data[0]);
                    // Checked after mapping, so sent data that sets prl_codice to another code is
                    // refused with 400.
                    if (row.prl_codice != id) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                    row.prl_art = (row.prl_art ?? string.Empty).ToUpper().Trim();
                    row.prl_desc = (row.prl_desc ?? string.Empty).Trim();
                    row.prl_lotto = (row.prl_lotto ?? string.Empty).ToUpper().Trim();

                    if (string.IsNullOrWhiteSpace(row.prl_art)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice Articolo vuoto");
                    if (string.IsNullOrWhiteSpace(row.prl_desc)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");

                    // scrivi
                    object oRet = null;
                    // The write path is the same as in Put, using the DB_UPDATE message on the
                    // merged row.
                    DbUtils.SqlWrite(PrelieviBoxDb.Write, DbMessage.DB_UPDATE, ref row, ref oRet);

                    // leggi
                    dbCmd = null;
                    // The row is read back by its code after the update, so the reply shows what
                    // the table now holds. dbCmd is reset to null first, so Search receives it in
                    // the same state as in the first lookup.
                    if (!PrelieviBoxDb.Search(ref dbCmd, row.prl_codice, ref row)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    // aggiungi al risultato
                    if (risultato.Data == null) risultato.Data = new List<PrelieviBoxDb>();
                    risultato.Data.Add(row);
                    risultato.RecordsTotal += 1;
                    return risultato;
                } catch (RsaException ex) {
                    RsaResponse resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                } catch (OdbcException ex) {
                    int iCodice = 0;
                    if (ex.Errors.Count > 0) iCodice = ex.Errors[0].NativeError;
                    RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, iCodice, ex.Message, ex.StackTrace);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                } catch (HttpResponseException ex) {
                    Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                    throw;
                } catch (Exception ex) {
                    RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                }
            }

            // DELETE
            public void Delete(int id) {
                // The row is loaded first, so a missing code yields a 404, and that loaded row is
                // what SqlWrite receives with DB_DELETE. Nothing is returned on success.
                try {
                    PrelieviBoxDb row = new PrelieviBoxDb();
                    OdbcCommand dbCmd = null;
                    if (!PrelieviBoxDb.Search(ref dbCmd, id, ref row)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    object oRet = null;
                    DbUtils.SqlWrite(PrelieviBoxDb.Write, DbMessage.DB_DELETE, ref row, ref oRet);
                } catch (RsaException ex) {
                    RsaResponse resp = new RsaResponse( ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                } catch (OdbcException ex) {
                    int iCodice = 0;
                    if (ex.Errors.Count > 0) iCodice = ex.Errors[0].NativeError;
                    RsaResponse resp = new RsaResponse( ExceptionsType.ODBC_EXCEPTION, iCodice, ex.Message, ex.StackTrace);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                } catch (HttpResponseException ex) {
                    Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                    throw;
                } catch (Exception ex) {
                    RsaResponse resp = new RsaResponse( ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                }
            }

        }
    }
