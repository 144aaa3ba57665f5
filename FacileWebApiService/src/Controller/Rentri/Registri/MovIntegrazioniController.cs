/*
 * Serves REST endpoints under api/movimenti-integrazioni for the admin.movintegrazioni table over
 * ODBC. They cover a blank template carrying the next id, a paged and searchable list, a
 * single-record read, insert, full and partial update, and delete. Reads and writes go through
 * MovIntegrazioniDb.Search and MovIntegrazioniDb.Write with the DbUtils helpers, and records are
 * returned in a FacileJson whose Data holds them and whose RecordsTotal counts them. The actions
 * share no state, and each one that touches the database opens its own connection. All actions use
 * the same catch ladder: RsaException, OdbcException and any other exception become an RsaResponse
 * with status 500, while an HttpResponseException raised inside the try is logged and rethrown
 * unchanged; Delete alone maps one RsaException code to 403.
 */
namespace FacileWebApiService.Controller.Rentri.Registri
{
    using System;
    using System.Collections.Generic;
    using System.Data.Odbc;
    using System.Net;
    using System.Text.RegularExpressions;
    using System.Web.Http;
    using System.Web.Http.Cors;
    using FacileWebApiService.Extensions;
    using FacileWebApiService.Helpers;
    using FacileWebApiService.Models.Rentri.Registri;
    using Serilog;

    /// <summary>
    /// Controller api/MovIntegrazioni
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class MovIntegrazioniController : RsaApiController
    {
        /// <summary>
        /// Metodo blank richiede un nuovo record valido per l'inserimento
        /// </summary>
        /// <returns>record blank</returns>
        [HttpGet]
        [Route("api/movimenti-integrazioni/blank")]
        public FacileJson<MovIntegrazioniDb> Blank()
        {
            // Builds one unsaved template record whose mif_id is the next id after the highest
            // stored one; nothing is written to the table here.
            try
            {
                using var cn = new OdbcConnection(DbUtils.GetConnectionString());
                var ret = new FacileJson<MovIntegrazioniDb>();
                cn.Open();

                var sql = new OdbcCommand { Connection = cn };

                // record vuoto con mif_id = 1
                var tipo = new MovIntegrazioniDb
                {
                    mif_id = 1,
                };

                // leggo l'ultimo ID
                sql.CommandText = DbUtils.QueryAdapt("SELECT mif_id FROM admin.movintegrazioni ORDER BY mif_id DESC", 1, 0);
                // QueryAdapt gets top 1 and skip 0, the same paging arguments GetList passes, so
                // the reader is meant to yield just the highest mif_id.
                var reader = sql.ExecuteReader();
                while (reader.Read())
                { // legge solo un record o meglio il ID maggiore
                    // Because mif_id starts at 1, the result is the maximum plus one: with a
                    // highest stored id of 41 the template gets 42, and on an empty table no row
                    // is read and mif_id stays 1.
                    tipo.mif_id += reader.GetInt32(reader.GetOrdinal("mif_id"));
                }

                reader.Close();
                cn.Close();

                // Data is created on demand, so the response carries exactly the one template
                // record and RecordsTotal is incremented to match it.
                ret.Data ??= new List<MovIntegrazioniDb>();
                ret.Data.Add(tipo);
                ret.RecordsTotal++;

                return ret;
            }
            catch (RsaException ex)
            {
                // The RsaException's own error code from GetError is passed on in the 500 body.
                var re = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
            catch (OdbcException ex)
            {
                // The driver's native code of the first ODBC error is reported; when the exception
                // lists no errors the code stays 0.
                var errCode = 0;
                if (ex.Errors.Count > 0)
                {
                    errCode = ex.Errors[0].NativeError;
                }

                var re = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, ex.Message, ex.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
            catch (HttpResponseException ex)
            {
                // This catch must come before the Exception catch, or 4xx responses created inside
                // the try would be rewrapped as 500; here they are only logged and passed on with
                // their own status.
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is reported with error code 0 and the exception message and
                // stack trace.
                var re = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
        }

        /// <summary>
        /// Metodo di ricerca avanzata la chiamata GET è uguale solo con metodo POST
        /// http://localhost:8098/api/movimenti-integrazioni/get?top=5&skip=0&inlinecount=false&orderby=O_TYPEID&search=S_UND&filter=F_20
        /// </summary>
        /// <param name="top">limite record max nella pagina</param>
        /// <param name="skip">numero di record da saltare</param>
        /// <param name="orderby">campo di ordine per la query</param>
        /// <param name="search">stringa di ricerca</param>
        /// <param name="filter">filtro ulteriore record</param>
        /// <param name="inlinecount">Numero record esatto nel JSON</param>
        /// <param name="joined">Richiede i dati delle tabelle linkate</param>
        /// <returns>FacileJson con lista di MovIntegrazioniDb</returns>
        [Route("api/movimenti-integrazioni/get")]
        public FacileJson<MovIntegrazioniDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false)
        {
            // The WHERE clause is built twice, once for the optional COUNT and once for the page
            // query, so the count covers the same rows; a condition added to one block must also
            // be added to the other.
            try
            {
                // filter is pasted into the SQL text as a raw condition, so it is screened by
                // SqlDangerCheck before any connection opens; a match raises RsaException, which
                // the catch below turns into a 500 carrying ReservedWordsErr.
                if (filter.SqlDangerCheck())
                {
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                }
                using var cn = new OdbcConnection(DbUtils.GetConnectionString());
                var ret = new FacileJson<MovIntegrazioniDb>();
                cn.Open();

                var sql = new OdbcCommand { Connection = cn };

                // Predispongo la stringa in modo univoco
                var ss = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote();

                // Calcolo il count
                string query;
                // count stays 0 unless inlinecount is set; it then holds the number of rows
                // matching filter and search, regardless of top and skip.
                long count = 0;
                if (inlinecount)
                {
                    query = "SELECT COUNT(*) FROM admin.movintegrazioni";
                    if (string.IsNullOrWhiteSpace(filter))
                    {
                        // The base condition mif_id > 0 is always present, so the optional filter
                        // and search conditions can be appended with AND.
                        query += " WHERE mif_id > 0";
                    }
                    else
                    {
                        // The filter is wrapped in parentheses so an OR inside it stays combined
                        // with mif_id > 0 rather than standing beside it.
                        query += " WHERE mif_id > 0 AND (" + filter + ")";
                    }

                    // Search compares the uppercased, SqlQuote-quoted ss with both the FIR number
                    // and the id rendered as text; a blank search leaves ss empty and adds no
                    // condition.
                    if (!string.IsNullOrWhiteSpace(ss))
                    {
                        query += " AND ("
                                 + "mif_numero_fir LIKE " + ss + " OR " // number *
                                 + "TRIM(CAST(mif_id AS VARCHAR(15))) LIKE " + ss // mif_id *
                                 + ")";
                    }

                    // No top or skip is passed here, so the count is taken over all matching rows
                    // rather than one page.
                    sql.CommandText = DbUtils.QueryAdapt(query);
                    count = Convert.ToInt64(sql.ExecuteScalar());
                }

                // Query effettiva
                query = joined ? MovIntegrazioniDb.GetJoinQuery() : "SELECT * FROM admin.movintegrazioni";
                // The same WHERE and ORDER BY text is appended to whichever base query joined
                // selects, either the plain SELECT or MovIntegrazioniDb.GetJoinQuery.
                if (string.IsNullOrWhiteSpace(filter))
                {
                    query += " WHERE mif_id > 0";
                }
                else
                {
                    query += " WHERE mif_id > 0 AND (" + filter + ")";
                }

                if (!string.IsNullOrWhiteSpace(ss))
                {
                    query += " AND ("
                                 + "mif_numero_fir LIKE " + ss + " OR " // number *
                                 + "TRIM(CAST(mif_id AS VARCHAR(15))) LIKE " + ss // mif_id *
                                 + ")";
                }

                // ORDER BY
                if (string.IsNullOrWhiteSpace(orderby))
                {
                    // With no orderby the rows are sorted by mif_id, which gives a fixed order for
                    // top and skip paging.
                    query += " ORDER BY mif_id";
                }
                else
                {
                    // orderby is added to the SQL verbatim, so it must pass IsOrderByList;
                    // otherwise a 400 is thrown, which the HttpResponseException catch logs and
                    // rethrows, and the COUNT may already have run by then.
                    if (!orderby.IsOrderByList())
                    {
                        throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                    }

                    query += " ORDER BY " + orderby;
                }

                // The top and skip paging values go to QueryAdapt only on this final query.
                sql.CommandText = DbUtils.QueryAdapt(query, top, skip);
                var reader = sql.ExecuteReader();
                while (reader.Read())
                {
                    var tipo = new MovIntegrazioniDb();
                    // SqlRead fills the new record from the current row through its ref
                    // parameters.
                    DbUtils.SqlRead(ref reader, ref tipo);
                    ret.Data ??= new List<MovIntegrazioniDb>();
                    ret.Data.Add(tipo);
                    // Without inlinecount, RecordsTotal ends up as the number of rows on this
                    // page.
                    ret.RecordsTotal++;
                }

                reader.Close();
                cn.Close();

                if (inlinecount)
                {
                    // With inlinecount, RecordsTotal is replaced by the full count: top=5, skip=0
                    // and 23 matching rows give 5 items in Data and a RecordsTotal of 23.
                    ret.RecordsTotal = count;
                }

                return ret;
            }
            catch (RsaException e)
            {
                var re = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
            catch (OdbcException e)
            {
                var errCode = 0;
                if (e.Errors.Count > 0)
                {
                    errCode = e.Errors[0].NativeError;
                }

                var re = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
            catch (HttpResponseException ex)
            {
                // Logged and rethrown so the 400 raised for an invalid orderby keeps its status.
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                var re = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
        }

        /// <summary>
        /// Ritorna la lista delle Integrazioni movimenti integrata con le sue tabelle collegate
        /// http://localhost:8098/api/movimenti-integrazioni/getjoined? ...
        ///                                                   top=5&skip=0&inlinecount=false&orderby=O_TYPEID&search=S_UND&filter=F_20
        /// </summary>
        /// <param name="top">limite record max nella pagina</param>
        /// <param name="skip">numero di record da saltare</param>
        /// <param name="orderby">campo di ordine per la query</param>
        /// <param name="search">stringa di ricerca</param>
        /// <param name="filter">filtro ulteriore record</param>
        /// <param name="inlinecount">Numero record esatto nel JSON</param>
        /// <param name="joined">Richiede i dati delle tabelle linkate</param>
        /// <returns>Oggetto FacileJson con array di dati di tipo MovIntegrazioniDb</returns>
        [HttpGet]
        [Route("api/movimenti-integrazioni/getjoined")]
        public FacileJson<MovIntegrazioniDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = true)
        {
            // Only the default of joined differs from GetList; a caller can still pass
            // joined=false explicitly.
            return this.GetList(top, skip, orderby, search, filter, inlinecount, joined);
        }

        /// <summary>
        /// Metodo di get del singolo record MovIntegrazioniDb
        /// chiamata http://localhost:8098/api/movimenti-integrazioni/get/{mif_id}?joined=true
        ///             http://localhost:8098/api/movimenti-integrazioni/get/{mif_id}/{joined}
        /// </summary>
        /// <param name="codice">id del record da cercare</param>
        /// <param name="joined">Richiede i dati delle tabelle linkate</param>
        /// <returns>un record con l'id richiesto</returns>
        [HttpGet]
        [Route("api/movimenti-integrazioni/get/{codice}")]
        [Route("api/movimenti-integrazioni/get/{codice}/{joined}")]
        public FacileJson<MovIntegrazioniDb> Get(int codice, bool joined = false)
        {
            try
            {
                var ret = new FacileJson<MovIntegrazioniDb>();
                var tipo = new MovIntegrazioniDb();
                OdbcCommand sql = null;
                // A missing id is not an error here: when Search returns false the response has no
                // record and RecordsTotal is not incremented, whereas Patch and Delete answer 404.
                if (MovIntegrazioniDb.Search(ref sql, codice, ref tipo, false, false))
                {
                    ret.Data ??= new List<MovIntegrazioniDb>();
                    ret.Data.Add(tipo);
                    ret.RecordsTotal++;
                }

                return ret;
            }
            catch (RsaException e)
            {
                var re = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
            catch (OdbcException e)
            {
                var errCode = 0;
                if (e.Errors.Count > 0)
                {
                    errCode = e.Errors[0].NativeError;
                }

                var re = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                var re = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
        }

        /// <summary>
        /// Metodo post per inserire uno o un array di MovIntegrazioniDb
        /// chiamata http://localhost:8098/api/movimenti-integrazioni/post
        /// </summary>
        /// <param name="value">oggetto JSON FacileJson di tipo MovIntegrazioniDb con argomento Data array di oggetti tipo MovIntegrazioniDb</param>
        /// <returns>oggetto FacileJson [array] di MovIntegrazioniDb</returns>
        [HttpPost]
        [Route("api/movimenti-integrazioni/post")]
        public FacileJson<MovIntegrazioniDb> Post([FromBody] FacileJson<MovIntegrazioniDb> value)
        {
            // The body checks run before the try, so these 400 responses reach the client without
            // going through the logging catch.
            if (value == null)
            {
                throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value.Data == null)
            {
                throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            // RecordsTotal must equal the number of records sent, for example three items in Data
            // with a RecordsTotal of 3.
            if (value.Data.Count != value.RecordsTotal)
            {
                throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            try
            {
                using var cn = new OdbcConnection(DbUtils.GetConnectionString());
                cn.Open();

                var sql = new OdbcCommand { Connection = cn };
                var ret = new FacileJson<MovIntegrazioniDb>();

                // leggo l'ultimo ID
                var id = 0;
                // As in Blank, this reads the highest stored mif_id; id stays 0 when the table is
                // empty.
                sql.CommandText = DbUtils.QueryAdapt("SELECT mif_id FROM admin.movintegrazioni ORDER BY mif_id DESC", 1, 0);
                var reader = sql.ExecuteReader();
                while (reader.Read())
                { // legge solo un record o meglio il ID maggiore
                    id = reader.GetInt32(reader.GetOrdinal("mif_id"));
                }

                reader.Close();

                // Records are handled in the order sent, and any mif_id they carry is overwritten.
                foreach (var record in value.Data)
                {
                    object? d = null;
                    var tipo = record;

                    // Each kept record gets the id after the previous one: with a stored maximum
                    // of 41 and three valid records they get 42, 43 and 44.
                    tipo.mif_id = 1 + id;
                    tipo.mif_numero_fir = (tipo.mif_numero_fir ?? string.Empty).Trim();

                    if (string.IsNullOrWhiteSpace(tipo.mif_numero_fir))
                    {
                        // A blank FIR number makes a single-record request fail with 400, but in a
                        // batch that record is just skipped; a skipped record does not use up an
                        // id.
                        if (value.Data.Count == 1)
                        {
                            throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Numero Fir Vuoto");
                        }

                        continue; // Per le tabelle di codifica le descrizioni vuote, se multipli, sono considerate inutili
                    }

                    // Faccio l'insert
                    DbUtils.SqlWrite(MovIntegrazioniDb.Write, DbMessage.DB_INSERT, ref tipo, ref d);
                    // id is read back from tipo after SqlWrite, so the next record continues from
                    // whatever mif_id the insert left on this one.
                    id = tipo.mif_id; // aggiorno l'id
                    ret.Data ??= new List<MovIntegrazioniDb>();
                    ret.Data.Add(tipo);
                    // RecordsTotal counts only the records actually inserted, so it can be lower
                    // than the number received.
                    ret.RecordsTotal++;
                }

                // The insert call is not given this connection or command; the connection is used
                // here only to read the highest id.
                cn.Close();
                return ret;
            }
            catch (RsaException e)
            {
                var re = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
            catch (OdbcException e)
            {
                var errCode = 0;
                if (e.Errors.Count > 0)
                {
                    errCode = e.Errors[0].NativeError;
                }

                var re = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                var re = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
        }

        /// <summary>
        /// metodo put per aggiornare il record con id = id
        ///   http://localhost:8098/api/movimenti-integrazioni/put/1
        /// </summary>
        /// <param name="id">id del record da aggiornare</param>
        /// <param name="value">record modificato</param>
        /// <returns>oggetto FacileJson [array] di MovIntegrazioniDb</returns>
        [HttpPut]
        [Route("api/movimenti-integrazioni/put/{id}")]
        public FacileJson<MovIntegrazioniDb> Put(int id, [FromBody] FacileJson<MovIntegrazioniDb> value)
        {
            if (value == null)
            {
                throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value.Data == null)
            {
                throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            if (value.Data.Count != value.RecordsTotal)
            {
                throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            // PUT replaces exactly one record, so a body with any other count is rejected.
            if (value.Data.Count != 1)
            {
                throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }

            try
            {
                // Put opens no connection of its own; the update goes through the SqlWrite
                // overload that takes no command.
                var ret = new FacileJson<MovIntegrazioniDb>();

                object? d = null;
                var tipo = value.Data[0];
                // The id in the route must equal the body's mif_id; a mismatch gives 400, which
                // the HttpResponseException catch logs and rethrows.
                if (tipo.mif_id != id)
                {
                    throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }

                // The FIR number is trimmed before the check, so a value made only of spaces is
                // rejected as empty.
                tipo.mif_numero_fir = (tipo.mif_numero_fir ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(tipo.mif_numero_fir))
                {
                    throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }

                // Faccio l'update
                DbUtils.SqlWrite(MovIntegrazioniDb.Write, DbMessage.DB_UPDATE, ref tipo, ref d);
                // The response echoes the record exactly as it was passed to SqlWrite.
                ret.Data ??= new List<MovIntegrazioniDb>();
                ret.Data.Add(tipo);
                ret.RecordsTotal++;

                return ret;
            }
            catch (RsaException e)
            {
                var re = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
            catch (OdbcException e)
            {
                var errCode = 0;
                if (e.Errors.Count > 0)
                {
                    errCode = e.Errors[0].NativeError;
                }

                var re = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                var re = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
        }

        /// <summary>
        /// Metodo patch per aggiornare parzialmente il record con id = id
        ///    http://localhost:8098/api/movimenti-integrazioni/patch/1
        /// </summary>
        /// <param name="id">id del record da aggiornare</param>
        /// <param name="value">record modificato</param>
        /// <returns>oggetto FacileJson [array] di MovIntegrazioniDb</returns>
        [HttpPatch]
        [Route("api/movimenti-integrazioni/patch/{id}")]
        public FacileJson<MovIntegrazioniDb> Patch(int id, [FromBody] GenericJson value)
        {
            // The body is a GenericJson whose single Data item holds only the fields to change.
            if (value == null)
            {
                throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value.Data == null)
            {
                throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            if (value.Data.Count != value.RecordsTotal)
            {
                throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            if (value.Data.Count != 1)
            {
                throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            }

            try
            {
                using var cn = new OdbcConnection(DbUtils.GetConnectionString());
                cn.Open();

                var sql = new OdbcCommand { Connection = cn };
                var ret = new FacileJson<MovIntegrazioniDb>();

                var tipo = new MovIntegrazioniDb();

                // The stored record is loaded first through the command on this connection; an
                // unknown id gives 404.
                if (!MovIntegrazioniDb.Search(ref sql, id, ref tipo, false, false))
                {
                    throw this.CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                // Copia i campi da value.Data[0] in tipo
                DbUtils.MapField(ref tipo, value.Data[0]);

                // The check runs after MapField has copied the sent fields onto the stored record,
                // so it compares the merged mif_id with the route id.
                if (tipo.mif_id != id)
                {
                    throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                }

                // The merged FIR number, whether stored or just sent, must be non-blank after
                // trimming.
                tipo.mif_numero_fir = (tipo.mif_numero_fir ?? string.Empty).Trim();
                if (string.IsNullOrWhiteSpace(tipo.mif_numero_fir))
                {
                    throw this.CreateHttpResponseException(HttpStatusCode.BadRequest, "Descrizione vuota");
                }

                // Faccio l'update
                object? d = null;
                // Unlike Put, the update reuses the same command and connection that loaded the
                // record.
                DbUtils.SqlWrite(ref sql, MovIntegrazioniDb.Write, DbMessage.DB_UPDATE, ref tipo, ref d);

                ret.Data ??= new List<MovIntegrazioniDb>();
                ret.Data.Add(tipo);
                ret.RecordsTotal++;

                cn.Close();

                return ret;
            }
            catch (RsaException e)
            {
                var re = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
            catch (OdbcException e)
            {
                var errCode = 0;
                if (e.Errors.Count > 0)
                {
                    errCode = e.Errors[0].NativeError;
                }

                var re = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                var re = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
        }

        /// <summary>
        /// Metodo per la cancellazione sul DB del record con l'ID = id passato
        /// </summary>
        /// <param name="id">identificativo del record da cancellare</param>
        [HttpDelete]
        [Route("api/movimenti-integrazioni/delete/{id}")]
        public void Delete(int id)
        {
            // Delete returns no body on success; failures are reported only through the exceptions
            // below.
            try
            {
                using var cn = new OdbcConnection(DbUtils.GetConnectionString());
                cn.Open();

                var sql = new OdbcCommand { Connection = cn };

                var tipo = new MovIntegrazioniDb();

                // Prima cerco per verificare l'esistenza del record
                if (!MovIntegrazioniDb.Search(ref sql, id, ref tipo, false, false))
                {
                    // Looking the record up first means a missing id produces 404 Not Found.
                    throw this.CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                }

                // Faccio la delete
                object? d = null;
                // The record loaded by Search is what gets passed to SqlWrite with DB_DELETE.
                DbUtils.SqlWrite(ref sql, MovIntegrazioniDb.Write, DbMessage.DB_DELETE, ref tipo, ref d);
            }
            catch (RsaException e)
            {
                // Only here is an RsaException with CancelErr mapped to 403 Forbidden; any other
                // RsaException still becomes a 500.
                if (e.ErrorCode == RsaException.CancelErr)
                {
                    var reEx = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                    throw this.CreateHttpResponseException(HttpStatusCode.Forbidden, reEx);
                }

                var re = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
            catch (OdbcException e)
            {
                var errCode = 0;
                if (e.Errors.Count > 0)
                {
                    errCode = e.Errors[0].NativeError;
                }

                var re = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errCode, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
            catch (HttpResponseException ex)
            {
                Log.Error($"Generata HttpResponseException non gestita : {ex.GetType().FullName}: {ex.Message}\n{ex.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                var re = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw this.CreateHttpResponseException(HttpStatusCode.InternalServerError, re);
            }
        }
    }
}
