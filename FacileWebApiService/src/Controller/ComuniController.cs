/*
 * Serves create, read, update and delete over the admin.comuni1 table through ODBC, plus an import
 * that fetches the municipality list from the remote endpoint configured by RentriUrl and upserts
 * it into the same table. Every action returns its rows in a FacileJson envelope whose Data list
 * is created lazily, so an empty result keeps Data null and RecordsTotal 0. New codes are derived
 * from the current highest com_codice plus one, read in the same flow that writes the row. Each
 * action uses the same catch chain. RsaException, OdbcException and any other exception become a
 * 500 carrying an RsaResponse, and an HttpResponseException raised inside the try is logged and
 * rethrown with its own status.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.JsonWebTokens;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Data.Odbc;

using Serilog;
using System.Diagnostics;

using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Chilkat;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Inherits from RsaApiController, which supplies the CreateHttpResponseException helper used
    /// by every action to build the error thrown to the client. The CORS attribute admits any
    /// origin, header and method.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class ComuniController : RsaApiController
    {
        //curl -X GET https://localhost:44365/api/comuni/1
        //curl -X GET https://localhost:8443/api/comuni/1

        [HttpGet]
        public FacileJson<ComuniDb> Blank()
        {
            // Returns one template row whose com_codice is the next free code, so a client can
            // prefill a new record. There is no Route attribute, so the path comes from the
            // default convention routing.
            try
            {
                // Data stays null until a row is read. The aggregate query below always yields
                // exactly one row, so the result here always holds one entry.
                FacileJson<ComuniDb> rows = new FacileJson<ComuniDb>();
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand
                        (
                        cmdText: DbUtils.QueryAdapt(@"SELECT COALESCE(MAX(com_codice),0) AS codice FROM admin.comuni1"),
                        connection: conn
                        );
                    // COALESCE turns the MAX of an empty table into 0, so the first code proposed
                    // is 1 rather than a null read failure.
                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        ComuniDb row = new ComuniDb();
                        // Adds one to the current maximum. With a highest stored code of 41 the
                        // template gets 42. Nothing is reserved, so the code is only a proposal
                        // until a row is actually inserted.
                        row.com_codice = 1 + reader.GetInt32(reader.GetOrdinal("codice"));
                        // Lazy creation keeps Data null when nothing is added. The same pattern
                        // appears in every action.
                        if (rows.Data == null)
                        {
                            rows.Data = new List<ComuniDb>();
                        }
                        rows.Data.Add(row);
                        rows.RecordsTotal += 1;
                    }
                    // Reader and connection are closed explicitly before returning, and the using
                    // block also disposes the connection if an exception leaves early.
                    reader.Close();
                    conn.Close();
                    return rows;
                }
            }
            catch (RsaException err)
            {
                // Carries the application's own error code and stack from the RsaException into
                // the 500 response body.
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.RSA_EXCEPTION,
                    err: err.GetError(),
                    msg: err.Message,
                    stack: err.GetStackTrace()
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException err)
            {
                // Starts at 0 when the driver reports no error records. Otherwise it takes the
                // native database error of the first record only.
                int code = 0;
                if (err.Errors.Count > 0)
                {
                    code = err.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.ODBC_EXCEPTION,
                    err: code,
                    msg: err.Message,
                    stack: err.StackTrace
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException err)
            {
                // Comes before the general Exception catch, so a response raised on purpose inside
                // the try keeps its chosen status instead of being rewrapped as a 500. It is only
                // logged here.
                Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err)
            {
                // Any other failure becomes a 500 with error code 0 and the exception's own
                // message and stack.
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.GENERIC_EXCEPTION, err: 0,
                    msg: err.Message,
                    stack: err.StackTrace
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        //
        // GET: /comuni/get

        [HttpGet]
        [Route("api/comuni/get")]
        [Route("api/comuni/getjoined")]
        public FacileJson<ComuniDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false)
        {
            // Lists rows with optional paging (top, skip), ordering, a raw SQL filter fragment and
            // a free-text search. When inlinecount is set, it also reports the full number of
            // matching rows.
            try
            {
                // The filter is checked before any connection is opened. A rejection is an
                // RsaException, so the caller receives it through the RsaException catch as a 500,
                // not a 400.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<ComuniDb> rows = new FacileJson<ComuniDb>();

                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

                    // Upper-cased because stored descriptions are upper-cased on every write in
                    // this controller. SqlQuote is asked for percent signs on both sides with
                    // wildcard escaping, producing the single literal reused in both LIKE tests.
                    // The result is empty when search is blank.
                    string search_text = (String.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote(percentBefore: true, percentAfter: true, escapeWildcards: true));

                    string query;
                    // Stays 0 when inlinecount is false, and is then never used.
                    long total = 0;
                    // Builds the count with the same WHERE clauses as the data query below but
                    // without paging. The two builders must be kept in step, or the total will
                    // disagree with the listed rows.
                    if (inlinecount)
                    {
                        query = @"SELECT COUNT(*) FROM admin.comuni1";
                        if (String.IsNullOrWhiteSpace(filter))
                        {
                            // Every listing excludes rows with com_codice of zero or below,
                            // whether or not a filter is given.
                            query += @" WHERE com_codice > 0";
                        }
                        else
                        {
                            // The parentheses keep an OR inside the caller's filter from escaping
                            // the com_codice > 0 condition. For example, filter "a=1 OR b=2" still
                            // stays restricted to positive codes.
                            query += @" WHERE com_codice > 0 AND (" + filter + ")";
                        }
                        if (!String.IsNullOrWhiteSpace(search))
                        {
                            // Matches either the description or the code rendered as text. A
                            // search for "12" matches codes 12, 120 and 312 as well as any
                            // description containing 12.
                            query += @" AND (com_desc LIKE " + search_text + @" OR TRIM(CAST(com_codice AS VARCHAR(15))) LIKE " + search_text + ")";
                        }
                        cmd.CommandText = DbUtils.QueryAdapt(query);
                        // Converts the scalar returned by COUNT(*) to long, which is what
                        // RecordsTotal takes.
                        total = Convert.ToInt64(cmd.ExecuteScalar());
                    }

                    // The data query repeats the count query's WHERE logic, then adds ordering and
                    // paging.
                    query = @"SELECT * FROM admin.comuni1";
                    if (String.IsNullOrWhiteSpace(filter))
                    {
                        query += @" WHERE com_codice > 0";
                    }
                    else
                    {
                        query += @" WHERE com_codice > 0 AND (" + filter + ")";
                    }
                    if (!String.IsNullOrWhiteSpace(search))
                    {
                        query += @" AND (com_desc LIKE " + search_text + @" OR TRIM(CAST(com_codice AS VARCHAR(15))) LIKE " + search_text + ")";
                    }
                    if (String.IsNullOrWhiteSpace(orderby))
                    {
                        query += @" ORDER BY com_codice"; // def
                    }
                    else
                    {
                        // A caller-supplied ordering is appended verbatim only after IsOrderByList
                        // accepts it. Otherwise a BadRequest is thrown, which passes through the
                        // HttpResponseException catch unchanged.
                        if (!orderby.IsOrderByList())
                        {
                            throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                        }
                        query += @" ORDER BY " + orderby;
                    }

                    // Only this query receives top and skip for QueryAdapt to apply paging. The
                    // count query above is deliberately unpaged.
                    cmd.CommandText = DbUtils.QueryAdapt(query, top, skip);
                    OdbcDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        ComuniDb row = new ComuniDb();
                        // Resets the fresh record through Initialize before SqlRead copies the
                        // current reader row into it by reference.
                        DbUtils.Initialize(ref row);
                        DbUtils.SqlRead(ref reader, ref row);
                        if (rows.Data == null)
                        {
                            rows.Data = new List<ComuniDb>();
                        }
                        rows.Data.Add(row);
                        // Counts the rows actually returned in this page. The inlinecount branch
                        // below may overwrite it.
                        rows.RecordsTotal += 1;
                    }

                    reader.Close();
                    conn.Close();
                    // With inlinecount, RecordsTotal becomes the total of all matches and can
                    // exceed Data.Count. For example, 500 matches with top 20 give 20 rows and
                    // RecordsTotal 500.
                    if (inlinecount)
                    {
                        rows.RecordsTotal = (long)total;
                    }
                    return rows;
                }
            }
            catch (RsaException err)
            {
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.RSA_EXCEPTION,
                    err: err.GetError(),
                    msg: err.Message,
                    stack: err.GetStackTrace()
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException err)
            {
                int code = 0;
                if (err.Errors.Count > 0)
                {
                    code = err.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.ODBC_EXCEPTION,
                    err: code,
                    msg: err.Message,
                    stack: err.StackTrace
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException err)
            {
                Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err)
            {
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.GENERIC_EXCEPTION, err: 0,
                    msg: err.Message,
                    stack: err.StackTrace
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        //
        // GET: /comuni/get/5

        [HttpGet]
        [Route("api/comuni/get/{codice}")]
        [Route("api/comuni/getjoined/{codice}")]
        public FacileJson<ComuniDb> Get(int codice)
        {
            // Fetches one row by code through ComuniDb.Search. A missing code returns an envelope
            // with Data null and RecordsTotal 0, not a 404.
            try
            {
                FacileJson<ComuniDb> rows = new FacileJson<ComuniDb>();
                ComuniDb row = new ComuniDb();
                // Passed as null by reference to Search. This method opens no connection of its
                // own.
                OdbcCommand cmd = null;
                if (ComuniDb.Search(
                    cmd: ref cmd,
                    codice: codice,
                    com: ref row
                    ))
                {
                    if (rows.Data == null)
                    {
                        rows.Data = new List<ComuniDb>();
                    }
                    rows.Data.Add(row);
                    rows.RecordsTotal += 1;
                }
                return rows;
            }
            catch (RsaException err)
            {
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.RSA_EXCEPTION,
                    err: err.GetError(),
                    msg: err.Message,
                    stack: err.GetStackTrace()
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException err)
            {
                int code = 0;
                if (err.Errors.Count > 0)
                {
                    code = err.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.ODBC_EXCEPTION,
                    err: code,
                    msg: err.Message,
                    stack: err.StackTrace
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException err)
            {
                Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err)
            {
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.GENERIC_EXCEPTION, err: 0,
                    msg: err.Message,
                    stack: err.StackTrace
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        //
        // POST: /comuni
        // curl -X POST https://localhost:8443/api/comuni -H "Content-Type: application/json" --data @file.json
        // Insert

        public FacileJson<ComuniDb> Post([FromBody] FacileJson<ComuniDb> value)
        {
            // These checks run before the try, so their BadRequest responses leave directly
            // without passing through the catch chain or its logging.
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            // The declared RecordsTotal must equal the number of items sent. Three items with
            // RecordsTotal 2 are rejected.
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

                    FacileJson<ComuniDb> rows = new FacileJson<ComuniDb>();

                    // Seleziono il numero per i successivi
                    cmd.CommandText = @"SELECT COALESCE(MAX(com_codice),0) FROM admin.comuni1";
                    // Holds the current highest code. Each inserted row gets next_n + 1, and any
                    // com_codice sent by the client is ignored.
                    long next_n = Convert.ToInt64(cmd.ExecuteScalar());

                    // Post dei dati
                    foreach (ComuniDb row in value.Data)
                    {
                        // SqlWrite takes an object by reference. No extra object is needed here,
                        // so a null holder is passed.
                        object nothing = null;
                        ComuniDb insert = row;
                        // Overwrites the client's code. With a stored maximum of 10 and three
                        // valid rows, they become 11, 12 and 13.
                        insert.com_codice = (int)(1 + next_n);
                        // A null description is treated as empty, then upper-cased and trimmed to
                        // match how every write here stores it.
                        insert.com_desc = (insert.com_desc ?? string.Empty).ToUpper().Trim();
                        if (String.IsNullOrWhiteSpace(insert.com_desc))
                        {
                            // A blank description rejects a single-row request with 400. In a
                            // batch the row is silently skipped, and next_n is not advanced, so
                            // the following row takes the number it would have used.
                            if (value.Data.Count == 1)
                            {
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                            }
                            continue;
                        }

                        // Reuses the command bound to this method's connection, without a
                        // transaction. Rows written before a later failure stay in the table.
                        DbUtils.SqlWrite(
                            cmd: ref cmd,
                            write: ComuniDb.Write,
                            msg: DbMessage.DB_INSERT,
                            rec: ref insert,
                            obj: ref nothing,
                            joined: false,
                            useTransaction: false
                            );

                        // Ricavo il numero
                        next_n = insert.com_codice;

                        // Re-reads the saved row so the response shows stored values. A row that
                        // cannot be found after insert is left out of the response, so
                        // RecordsTotal can be lower than the count sent.
                        if (ComuniDb.Search(
                            cmd: ref cmd,
                            codice: insert.com_codice,
                            com: ref insert
                            ))
                        {
                            if (rows.Data == null)
                            {
                                rows.Data = new List<ComuniDb>();
                            }
                            rows.Data.Add(insert);
                            rows.RecordsTotal += 1;
                        }
                    }

                    // Closed explicitly before returning. The using block also disposes it on any
                    // exception.
                    conn.Close();

                    return rows;
                }
            }
            catch (RsaException err)
            {
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.RSA_EXCEPTION,
                    err: err.GetError(),
                    msg: err.Message,
                    stack: err.GetStackTrace()
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException err)
            {
                int code = 0;
                if (err.Errors.Count > 0)
                {
                    code = err.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.ODBC_EXCEPTION,
                    err: code,
                    msg: err.Message,
                    stack: err.StackTrace
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException err)
            {
                Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err)
            {
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.GENERIC_EXCEPTION, err: 0,
                    msg: err.Message,
                    stack: err.StackTrace
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        //
        // PUT: /comuni/1
        // curl -X PUT -H "Content-Type: application/json" –H "PUT" -d @file.json https://localhost:8443/api/comuni/1
        // Update

        public FacileJson<ComuniDb> Put(int id, [FromBody] FacileJson<ComuniDb> value)
        {
            // Same envelope checks as Post, made before the try, plus the rule below that an
            // update carries exactly one record.
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            if (value.Data.Count != 1)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }

            try
            {
                FacileJson<ComuniDb> rows = new FacileJson<ComuniDb>();
                ComuniDb row = value.Data[0];
                // The code in the body must equal the URL id. A PUT to /api/comuni/5 with
                // com_codice 6 returns 400. This throw is inside the try and so is logged by the
                // HttpResponseException catch.
                if (row.com_codice != id)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                // Normalised the same way as on insert, so a description of only spaces is
                // rejected after trimming.
                row.com_desc = (row.com_desc ?? string.Empty).ToUpper().Trim();
                if (String.IsNullOrWhiteSpace(row.com_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }
                object nothing = null;
                // Unlike Post, this SqlWrite call passes no command, joined flag or transaction
                // flag. It writes the whole record sent by the client.
                DbUtils.SqlWrite(
                    write: ComuniDb.Write,
                    msg: DbMessage.DB_UPDATE,
                    rec: ref row,
                    obj: ref nothing
                    );

                // Ricavo il dato appena salvato
                OdbcCommand cmd = null;
                // Reads the row back after the update. If it cannot be found, the client gets 404
                // even though the write call has already run.
                if (!ComuniDb.Search(
                    cmd: ref cmd,
                    codice: row.com_codice,
                    com: ref row
                    ))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                if (rows.Data == null)
                {
                    rows.Data = new List<ComuniDb>();
                }
                rows.Data.Add(row);
                // Always exactly one row on success, matching the single-record rule above.
                rows.RecordsTotal += 1;

                return rows;
            }
            catch (RsaException err)
            {
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.RSA_EXCEPTION,
                    err: err.GetError(),
                    msg: err.Message,
                    stack: err.GetStackTrace()
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException err)
            {
                int code = 0;
                if (err.Errors.Count > 0)
                {
                    code = err.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.ODBC_EXCEPTION,
                    err: code,
                    msg: err.Message,
                    stack: err.StackTrace
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException err)
            {
                Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err)
            {
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.GENERIC_EXCEPTION, err: 0,
                    msg: err.Message,
                    stack: err.StackTrace
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        //
        // PATCH: /comuni/1
        // curl -X PATCH -H "Content-Type: application/json" –H "PATCH" -d @file.json https://localhost:8443/api/comuni/1
        // Update

        public FacileJson<ComuniDb> Patch(int id, [FromBody] GenericJson value)
        {
            // Partial update: the body is a GenericJson whose single item holds only the fields to
            // change. The checks mirror Put.
            if (value == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }
            if (value.Data == null)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }
            if (value.Data.Count != value.RecordsTotal)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }
            if (value.Data.Count != 1)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }

            try
            {
                FacileJson<ComuniDb> rows = new FacileJson<ComuniDb>();

                ComuniDb row = new ComuniDb();
                OdbcCommand cmd = null;
                // Loads the existing row first, so unspecified fields keep their stored values. A
                // missing id gives 404 before anything is written.
                if (!ComuniDb.Search(
                    cmd: ref cmd,
                    codice: id,
                    com: ref row
                    ))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                // Overlays the supplied fields onto the loaded row. If the body changes
                // com_codice, the check below rejects the request, so a patch cannot move a row to
                // another code.
                DbUtils.MapField(ref row, value.Data[0]);
                if (row.com_codice != id)
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }
                // A patch that omits the description keeps the stored one, which is re-normalised
                // here. One that sends a blank description is rejected.
                row.com_desc = (row.com_desc ?? string.Empty).ToUpper().Trim();
                if (String.IsNullOrWhiteSpace(row.com_desc))
                {
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }
                object nothing = null;
                DbUtils.SqlWrite(
                    write: ComuniDb.Write,
                    msg: DbMessage.DB_UPDATE,
                    rec: ref row,
                    obj: ref nothing
                    );

                // Ricavo il dato appena salvato
                cmd = null;
                if (!ComuniDb.Search(
                    cmd: ref cmd,
                    codice: row.com_codice,
                    com: ref row
                    ))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                if (rows.Data == null)
                {
                    rows.Data = new List<ComuniDb>();
                }
                rows.Data.Add(row);
                // The response holds the row as stored after the patch, not the partial body the
                // client sent.
                rows.RecordsTotal += 1;

                return rows;
            }
            catch (RsaException err)
            {
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.RSA_EXCEPTION,
                    err: err.GetError(),
                    msg: err.Message,
                    stack: err.GetStackTrace()
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException err)
            {
                int code = 0;
                if (err.Errors.Count > 0)
                {
                    code = err.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.ODBC_EXCEPTION,
                    err: code,
                    msg: err.Message,
                    stack: err.StackTrace
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException err)
            {
                Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err)
            {
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.GENERIC_EXCEPTION, err: 0,
                    msg: err.Message,
                    stack: err.StackTrace
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        //
        // DELETE: /comuni/1
        // curl -X DELETE https://localhost:8443/api/comuni/1
        // Delete

        public void Delete(int id)
        {
            // Deletes by code. It looks the row up first so a missing id answers 404, then passes
            // the loaded record to SqlWrite with DB_DELETE. On success the method returns no body.
            try
            {
                // Ricavo il dato
                ComuniDb row = new ComuniDb();
                OdbcCommand cmd = null;
                if (!ComuniDb.Search(
                    cmd: ref cmd,
                    codice: id,
                    com: ref row
                    ))
                {
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }
                object nothing = null;
                DbUtils.SqlWrite(
                    write: ComuniDb.Write,
                    msg: DbMessage.DB_DELETE,
                    rec: ref row,
                    obj: ref nothing
                    );
            }
            catch (RsaException err)
            {
                // Only in Delete is a CancelErr from the write mapped to 403 Forbidden. Every
                // other RsaException still becomes 500.
                if (err.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse response = new RsaResponse(
                        tp: ExceptionsType.RSA_EXCEPTION,
                        err: err.GetError(),
                        msg: err.Message,
                        stack: err.GetStackTrace()
                        );
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, response);
                }
                else
                {
                    RsaResponse response = new RsaResponse(
                        tp: ExceptionsType.RSA_EXCEPTION,
                        err: err.GetError(),
                        msg: err.Message,
                        stack: err.GetStackTrace()
                        );
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
                }
            }
            catch (OdbcException err)
            {
                // Database errors during delete, including refusals raised by the database itself,
                // surface as 500 with the first native error code.
                int code = 0;
                if (err.Errors.Count > 0)
                {
                    code = err.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.ODBC_EXCEPTION,
                    err: code,
                    msg: err.Message,
                    stack: err.StackTrace
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException err)
            {
                Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err)
            {
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.GENERIC_EXCEPTION, err: 0,
                    msg: err.Message,
                    stack: err.StackTrace
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

        //
        // GET: /api/comuni/download
        // Scarica i Comuni da rentri

        [HttpGet]
        [Route("api/comuni/download")]
        public async Task<FacileJson<ComuniDb>> Download()
        {
            // Called before the try, so any exception it raises reaches the client without the
            // catch chain below.
            DbUtils.RentriSetupCheck(Request);
            try
            {
                // Loads the client certificate and its private key from the configured path and
                // password. EphemeralKeySet keeps the key in memory instead of persisting it to a
                // key store.
                X509Certificate2 cert = new X509Certificate2(
                    fileName: DbUtils.GetStartupOptions().RentriCertPath,
                    password: DbUtils.GetStartupOptions().RentriCertPassword,
                    keyStorageFlags: X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet
                    );

                // Setto alg per RENTRI, con chiave RSA o ECC
                string alg;
                // The JWS algorithm follows the certificate key type: RSA signs with RS256 and ECC
                // with ES256. Any other key type throws InvalidOperationException, which the
                // generic catch turns into 500.
                if (cert.PublicKey.Oid.FriendlyName == "RSA")
                {
                    alg = "RS256";
                }
                else if (cert.PublicKey.Oid.FriendlyName == "ECC")
                {
                    alg = "ES256";
                }
                else
                {
                    throw new InvalidOperationException("Unsupported key algorithm");
                }

                string url = DbUtils.GetStartupOptions().RentriUrl + "/codifiche/v1.0/lookup/comuni";

                // One unique jti per download, shared by both tokens built from the same
                // descriptor.
                var jti = Guid.NewGuid().ToString();

                // An empty JSON body that is never sent, since the request is a GET. It exists
                // only to compute the digest and content type that the signature token covers.
                StringContent content = new StringContent("", Encoding.UTF8, "application/json");

                // Generazione del token di autenticazione
                JsonWebTokenHandler token_handler = new JsonWebTokenHandler();
                // The x5c header carries the base64 DER form of the certificate. Audience and
                // issuer come from the startup options, and the signing key matches the algorithm
                // chosen above.
                SecurityTokenDescriptor token_descriptor = new SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } }, // 7.2.3.2 – https://linux.die.net/rfc/rfc7515#section-4.1.6
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object> { { "jti", jti } },
                    SigningCredentials = alg == "RS256" ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
                };
                // The first token is built before signed_headers is added, so the bearer token
                // carries only the jti claim.
                string id_auth = token_handler.CreateToken(token_descriptor);

                // Generazione header Digest
                SHA256 SHA256hash = SHA256.Create();
                // Hashes the empty body: SHA-256 of zero bytes, base64-encoded and prefixed with
                // "SHA-256=". The same string is sent in the Digest header, so the header and the
                // signed claim agree.
                var digest = "SHA-256=" + Convert.ToBase64String(SHA256hash.ComputeHash(await content.ReadAsByteArrayAsync()));

                Dictionary<string, string> signed_headers = new Dictionary<string, string>();
                signed_headers.Add("digest", digest);
                signed_headers.Add("content-type", content.Headers.ContentType?.ToString());
                // Adding the claim to the same descriptor after the first token means the second
                // token repeats every claim of the first plus signed_headers. Moving this above
                // the first CreateToken would put it into the bearer token too.
                token_descriptor.Claims.Add("signed_headers", signed_headers);

                // The second token is sent in the Agid-JWT-Signature header, binding the digest
                // and content type to the request.
                string sig_auth = token_handler.CreateToken(token_descriptor);

                // Richiesta a RENTRI
                HttpClient client = new HttpClient
                {
                    DefaultRequestHeaders =
                    {
                        { "Authorization", "Bearer " + id_auth },
                        { "Digest", digest },
                        { "Agid-JWT-Signature", sig_auth },
                        { "Accept", "application/json, application/problem+json" }
                    }
                };
                HttpResponseMessage response = await client.GetAsync(url);

                // A failed remote call is passed on with the remote status code and reason phrase.
                // It goes through the HttpResponseException catch rather than becoming a 500.
                if (!response.IsSuccessStatusCode)
                {
                    throw CreateHttpResponseException(response.StatusCode, response.ReasonPhrase);
                }
                string data_return = await response.Content.ReadAsStringAsync();

                FacileJson<ComuniDb> rows = new FacileJson<ComuniDb>();

                // Verifico comunque che sia un json valido
                Chilkat.JsonArray json = new Chilkat.JsonArray();
                // The payload must parse as a top-level JSON array. Otherwise a conversion
                // RsaException is thrown and answered as 500, and nothing is written.
                bool success = json.Load(data_return);
                if (!success)
                {
                    throw new RsaException(
                        RsaException.ConversioneJsonMsg,
                        RsaException.ConversioneJsonErr
                        );
                }
                // One connection and command serve every lookup and write in the loop, with no
                // transaction. A failure midway leaves earlier rows imported.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

                    object nothing = null;
                    // Each array element is read as an object whose "name" field becomes the
                    // description and whose "id" field becomes the ISTAT code.
                    for (int i = 0; i < json.Size; i++)
                    {
                        Chilkat.JsonObject json_row = json.ObjectAt(i);

                        // Ricavo flag update o insert
                        DbMessage upd_ins = DbMessage.DB_INSERT;
                        ComuniDb comuni = new ComuniDb();
                        // Il comune si cerca col nome come viene salvato (maiuscolo, max 30 caratteri)
                        string nome = json_row.StringOf("name").Trim().ToUpper();
                        if (nome.Length > 30)
                        {
                            nome = nome.Substring(0, 30);
                        }
                        // Looks the municipality up by name, not by code. A match turns this row
                        // into an update of the existing record, keeping the com_codice loaded by
                        // Search.
                        if (ComuniDb.Search(
                            cmd: ref cmd,
                            codice: nome,
                            com: ref comuni
                            ))
                        {
                            upd_ins = DbMessage.DB_UPDATE;
                        }
                        if (upd_ins == DbMessage.DB_INSERT)
                        {
                            // A new code is 1 plus the highest stored code, read by asking
                            // QueryAdapt for one row of a descending list. On an empty table the
                            // reader yields nothing and the code stays 1. With a highest code of
                            // 7999 it becomes 8000.
                            comuni.com_codice = 1;
                            // Ricavo prossimo n
                            cmd.CommandText = DbUtils.QueryAdapt(@"SELECT com_codice FROM admin.comuni1 ORDER BY com_codice DESC", 1);
                            OdbcDataReader reader = cmd.ExecuteReader();
                            while (reader.Read())
                            {
                                comuni.com_codice += reader.GetInt32(reader.GetOrdinal("com_codice"));
                            }
                            reader.Close();
                        }

                        // The description is recomputed with the same trimming, upper-casing and
                        // 30-character cut as the lookup key, so a later import finds this row
                        // again by name.
                        comuni.com_desc = json_row.StringOf("name").Trim().ToUpper();
                        if (comuni.com_desc.Length > 30)
                        {
                            comuni.com_desc = comuni.com_desc.Substring(0, 30);
                        }
                        // The code from "id" is stored trimmed and upper-cased, and is overwritten
                        // on each update.
                        comuni.com_cod_istat = json_row.StringOf("id").Trim().ToUpper();

                        // Writes either an insert or an update on the shared command. Because each
                        // insert is written before the next element, the next max lookup already
                        // sees the new code.
                        DbUtils.SqlWrite(
                            cmd: ref cmd,
                            write: ComuniDb.Write,
                            msg: upd_ins,
                            rec: ref comuni,
                            obj: ref nothing,
                            joined: false,
                            useTransaction: false
                            );

                        if (rows.Data == null)
                        {
                            rows.Data = new List<ComuniDb>();
                        }
                        rows.Data.Add(comuni);
                        // The response lists every imported element, inserted or updated, in the
                        // order of the remote array.
                        rows.RecordsTotal += 1;
                    }
                    conn.Close();
                }
                return rows;
            }
            catch (RsaException err)
            {
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.RSA_EXCEPTION,
                    err: err.GetError(),
                    msg: err.Message,
                    stack: err.GetStackTrace()
                    );
                // An RsaException raised anywhere in the import, including the JSON check, is
                // answered as 500 with its own code.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException err)
            {
                int code = 0;
                if (err.Errors.Count > 0)
                {
                    code = err.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.ODBC_EXCEPTION,
                    err: code,
                    msg: err.Message,
                    stack: err.StackTrace
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException err)
            {
                Log.Error("Generata HttpResponseException non gestita : " + err.GetType().FullName + ": " + err.Message + "\n" + err.StackTrace + "\n\n");
                throw;
            }
            catch (Exception err)
            {
                RsaResponse response = new RsaResponse(
                    tp: ExceptionsType.GENERIC_EXCEPTION, err: 0,
                    msg: err.Message,
                    stack: err.StackTrace
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
        }

    }
}
