/*
 * Exposes the article-to-taxon link table admin.arttaxo1 over HTTP. It offers reads by article
 * code or taxon code in base-table or joined form, paged reads for synchronization, and writes:
 * bulk insert, batch upsert, single update, partial update and delete. Every action except Delete
 * answers with a FacileJson envelope. Its Data list is created on the first record and its
 * RecordsTotal is raised beside each Add, so an empty result keeps Data null and RecordsTotal 0.
 * Query and batch actions open their own ODBC connection per request, bind values as positional
 * parameters and pass the SQL text through DbUtils.QueryAdapt. A shared catch ladder turns
 * failures into HTTP errors carrying an RsaResponse, while HttpResponseExceptions raised
 * deliberately pass through unchanged.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// CORS is open to every origin, header and method for all actions of this controller.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class ArtTaxonsController : RsaApiController
    {
        /// <summary>
        /// Returns a template envelope holding one newly constructed ArtTaxonsDb and RecordsTotal
        /// 1, without any database access. The client thus gets the record shape with the field
        /// values the parameterless constructor leaves.
        /// </summary>
        [HttpGet]
        public FacileJson<ArtTaxonsDb> Blank()
        {
            FacileJson<ArtTaxonsDb> fj = new FacileJson<ArtTaxonsDb>();

            // Nothing in this try reaches the database, yet it keeps the same catch ladder as the
            // other actions, so any failure here is reported in the same RsaResponse form.
            try
            {
                ArtTaxonsDb n = new ArtTaxonsDb();
                if (fj.Data == null)
                    fj.Data = new List<ArtTaxonsDb>();
                fj.Data.Add(n);
                // RecordsTotal is maintained by hand next to each Add, keeping it equal to
                // Data.Count. The write actions demand that same equality from the envelopes they
                // receive.
                fj.RecordsTotal++;
            }
            catch (RsaException exa)
            {
                // GetError and GetStackTrace supply the RsaException's own code and trace, which
                // go into the response body with status 500.
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exa.GetError(), exa.Message, exa.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException exo)
            {
                // OdbcException may carry an empty Errors collection, so the native code defaults
                // to 0 instead of indexing past the end.
                int nativeError = 0;
                if (exo.Errors.Count > 0)
                    nativeError = exo.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ha)
            {
                // This catch sits before the general Exception catch so that
                // HttpResponseExceptions raised inside the try, such as the 400 and 404 errors in
                // later actions, are logged and rethrown with their status intact. Without it they
                // would be rewrapped as 500. Exceptions thrown from the sibling catch blocks above
                // never arrive here, because only errors from the try itself are matched.
                Log.Error("Generata HttpResponseException non gestita : " + ha.GetType().FullName + ": " + ha.Message + "\n" + ha.StackTrace + "\n\n");
                // A bare throw rethrows the same exception object with its original stack trace
                // and HTTP response.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception type becomes a GENERIC_EXCEPTION with native code 0 and
                // status 500.
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return fj;
        }

        /// <summary>
        /// Lists every link of one article from the base table, disabled ones included, since the
        /// query filters on the article code alone. The route without {id} lets the parameter
        /// default to null, which ends in the empty-envelope return below.
        /// </summary>
        [HttpGet]
        [Route("api/arttaxons/getbyart")]
        [Route("api/arttaxons/getbyart/{id}")]
        public FacileJson<ArtTaxonsDb> GetByArt(string id = null)
        {
            FacileJson<ArtTaxonsDb> fj = new FacileJson<ArtTaxonsDb>();
            // A missing or blank id yields an empty envelope with Data null and RecordsTotal 0,
            // not a 400.
            if (String.IsNullOrWhiteSpace(id))
                return fj;

            try
            {
                // The using block disposes the connection even when an exception leaves the block
                // early. The explicit Close calls at the end matter only on the normal path.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    // The SQL uses a positional ? placeholder. ODBC binds parameters by their
                    // order of addition, not by the name passed to Add.
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn,
                        CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.arttaxo1 WHERE atx_art_cod = ?")
                    };
                    cmd.Parameters.Clear();
                    // The code is trimmed, so padded input matches stored codes.
                    cmd.Parameters.Add("codart", OdbcType.VarChar).Value = id.Trim();
                    OdbcDataReader reader = cmd.ExecuteReader();
                    // Each row becomes one ArtTaxonsDb appended in reader order. This query has no
                    // ORDER BY, so the order of links is whatever the database returns.
                    while (reader.Read())
                    {
                        ArtTaxonsDb n = new ArtTaxonsDb();
                        // Each new record goes through Initialize before SqlRead fills it from the
                        // current row, and the same pair of calls appears in the other lookup
                        // actions.
                        DbUtils.Initialize(ref n);
                        // Join-only fields are excluded because this query reads the base table
                        // alone.
                        DbUtils.SqlRead(ref reader, ref n, ArtTaxonsDb.GetJoinExcludeFields());

                        if (fj.Data == null)
                            fj.Data = new List<ArtTaxonsDb>();
                        fj.Data.Add(n);
                        fj.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();
                }
            }
            catch (RsaException exa)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exa.GetError(), exa.Message, exa.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException exo)
            {
                int nativeError = 0;
                if (exo.Errors.Count > 0)
                    nativeError = exo.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ha)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ha.GetType().FullName + ": " + ha.Message + "\n" + ha.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return fj;
        }

        /// <summary>
        /// Like GetByArt, but it uses the join query and returns only enabled links.
        /// </summary>
        public FacileJson<ArtTaxonsDb> GetByArtFullJoined(string id)
        {
            // Unlike GetByArt, a blank id here is a 400.
            if (String.IsNullOrWhiteSpace(id))
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            // The blank-id check above runs before this try, so its 400 is thrown directly and
            // never passes through the catch ladder.
            FacileJson<ArtTaxonsDb> fj = new FacileJson<ArtTaxonsDb>();

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    // The WHERE clause is appended to the text GetJoinQuery returns, so that text
                    // must end at a point where a WHERE clause can follow.
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn,
                        CommandText = DbUtils.QueryAdapt(ArtTaxonsDb.GetJoinQuery() + " WHERE atx_art_cod = ? AND atx_disabled = ?"),
                    };
                    cmd.Parameters.Clear();
                    // Parameters are added in the order of the ? markers: the trimmed article code
                    // first, then the disabled flag.
                    cmd.Parameters.Add("codart", OdbcType.VarChar).Value = id.Trim();
                    // Binding false as a Bit keeps only rows whose atx_disabled is false, so
                    // logically deleted links are hidden from this lookup.
                    cmd.Parameters.Add("dis", OdbcType.Bit).Value = false;

                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        ArtTaxonsDb n = new ArtTaxonsDb();
                        DbUtils.Initialize(ref n);
                        // No field exclusion is needed because the join query supplies the joined
                        // columns.
                        DbUtils.SqlRead(ref reader, ref n, null);

                        if (fj.Data == null)
                            fj.Data = new List<ArtTaxonsDb>();
                        fj.Data.Add(n);
                        fj.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();
                }
            }
            catch (RsaException exa)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exa.GetError(), exa.Message, exa.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException exo)
            {
                int nativeError = 0;
                if (exo.Errors.Count > 0)
                    nativeError = exo.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ha)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ha.GetType().FullName + ": " + ha.Message + "\n" + ha.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return fj;
        }

        /// <summary>
        /// Returns only enabled links for a taxon code. Any int is accepted, and an unknown code
        /// yields an empty envelope.
        /// </summary>
        public FacileJson<ArtTaxonsDb> GetByTaxons(int id)
        {
            FacileJson<ArtTaxonsDb> fj = new FacileJson<ArtTaxonsDb>();

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn,
                        CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.arttaxo1 WHERE atx_txn_cod = ? AND atx_disabled = ?")
                    };
                    cmd.Parameters.Clear();
                    // The taxon code is bound as Int, straight from the int route value. Unlike
                    // the article-code lookups, it has no trimming or blank check.
                    cmd.Parameters.Add("codice", OdbcType.Int).Value = id;
                    cmd.Parameters.Add("dis", OdbcType.Bit).Value = false;

                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        ArtTaxonsDb n = new ArtTaxonsDb();
                        DbUtils.Initialize(ref n);
                        // This lookup reads the base table alone, so the join-only fields are
                        // excluded just as in GetByArt.
                        DbUtils.SqlRead(ref reader, ref n, ArtTaxonsDb.GetJoinExcludeFields());

                        if (fj.Data == null)
                            fj.Data = new List<ArtTaxonsDb>();
                        fj.Data.Add(n);
                        fj.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();
                }
            }
            catch (RsaException exa)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exa.GetError(), exa.Message, exa.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException exo)
            {
                int nativeError = 0;
                if (exo.Errors.Count > 0)
                    nativeError = exo.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ha)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ha.GetType().FullName + ": " + ha.Message + "\n" + ha.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return fj;
        }

        /// <summary>
        /// Joined variant of GetByTaxons, also restricted to enabled links.
        /// </summary>
        public FacileJson<ArtTaxonsDb> GetByTaxonsFullJoined(int id)
        {
            FacileJson<ArtTaxonsDb> fj = new FacileJson<ArtTaxonsDb>();

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = conn,
                        CommandText = DbUtils.QueryAdapt(ArtTaxonsDb.GetJoinQuery() + " WHERE atx_txn_cod = ? AND atx_disabled = ?"),
                    };
                    cmd.Parameters.Clear();
                    // Parameter order follows the markers: taxon code, then the disabled flag.
                    cmd.Parameters.Add("codice", OdbcType.Int).Value = id;
                    cmd.Parameters.Add("dis", OdbcType.Bit).Value = false;

                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        ArtTaxonsDb n = new ArtTaxonsDb();
                        DbUtils.Initialize(ref n);
                        DbUtils.SqlRead(ref reader, ref n, null);

                        if (fj.Data == null)
                            fj.Data = new List<ArtTaxonsDb>();
                        fj.Data.Add(n);
                        fj.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();
                }
            }
            catch (RsaException exa)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exa.GetError(), exa.Message, exa.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException exo)
            {
                int nativeError = 0;
                if (exo.Errors.Count > 0)
                    nativeError = exo.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ha)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ha.GetType().FullName + ": " + ha.Message + "\n" + ha.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return fj;
        }

        // GET: api/arttaxons/getforsync
        [HttpGet]
        [Route("api/arttaxons/getforsync")]
        [Route("api/arttaxons/getforsync/{limit}")]
        [Route("api/arttaxons/getforsync/{limit}/{offset}")]
        [Route("api/arttaxons/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<ArtTaxonsDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            FacileJson<ArtTaxonsDb> fj = new FacileJson<ArtTaxonsDb>();

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    // The command text depends on whether a date was given, so it is assigned in
                    // one of the two branches below. Both hand limit and offset to QueryAdapt
                    // together with the SQL.
                    OdbcCommand cmd = new OdbcCommand { Connection = conn };

                    // With a date, rows are filtered with >= and ordered by last update. A row
                    // stamped exactly at the given instant is therefore sent again, so the caller
                    // can resume from the last timestamp it received.
                    if (data != null)
                    {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.arttaxo1 WHERE atx_last_update >= ? ORDER BY atx_last_update", limit, offset);
                        cmd.Parameters.Clear();
                        // data.Value unwraps the nullable, which is safe to read only because this
                        // branch runs when data is not null.
                        cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        // Without a date, ordering by atx_codice keeps pages stable across
                        // successive offsets.
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.arttaxo1 ORDER BY atx_codice", limit, offset);
                        cmd.Parameters.Clear();
                    }
                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        ArtTaxonsDb n = new ArtTaxonsDb();
                        // Sync reads take only base-table columns, so join-only fields are
                        // excluded, as in the other base-table reads.
                        DbUtils.SqlRead(ref reader, ref n, ArtTaxonsDb.GetJoinExcludeFields());

                        if (fj.Data == null)
                            fj.Data = new List<ArtTaxonsDb>();
                        fj.Data.Add(n);
                        fj.RecordsTotal++;
                    }
                    reader.Close();
                    conn.Close();
                }
            }
            catch (RsaException exa)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exa.GetError(), exa.Message, exa.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException exo)
            {
                int nativeError = 0;
                if (exo.Errors.Count > 0)
                    nativeError = exo.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ha)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ha.GetType().FullName + ": " + ha.Message + "\n" + ha.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return fj;
        }

        // POST: api/arttaxons/postfromsync
        [HttpPost]
        [Route("api/arttaxons/postfromsync")]
        public FacileJson<TableSync> PostFromSync([System.Web.Http.FromBody] FacileJson<ArtTaxonsDb> value)
        {
            // These envelope checks run before the try, so their 400 responses leave the action
            // directly and are never logged or rewrapped by the catch ladder.
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            // The envelope must be self-consistent: a body whose RecordsTotal differs from its
            // Data count is rejected before any write. For example, Data holding 3 records with
            // RecordsTotal 2 gets a 400 and nothing reaches the database.
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            FacileJson<TableSync> fj = new FacileJson<TableSync>();

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    // One command object, tied to the open connection, is passed by ref to every
                    // record's write.
                    OdbcCommand cmd = new OdbcCommand { Connection = conn };

                    // Each incoming record is written independently on the same connection and
                    // command. A failure on one record does not stop the batch or roll back the
                    // records already inserted.
                    foreach (ArtTaxonsDb n1 in value.Data)
                    {
                        ArtTaxonsDb n = n1;
                        TableSync ts = new TableSync();
                        // The key values are copied into the TableSync before the write is
                        // attempted, so even a failed record can be matched back to its input.
                        ts.codalpha = n.atx_art_cod;
                        ts.codice = n.atx_txn_cod;
                        // Errors are caught per record and stored in ts.ex instead of being
                        // rethrown. The caller therefore gets a per-record outcome, not a single
                        // HTTP error.
                        try
                        {
                            object extra = null;
                            // Only an insert is attempted, with no prior search. A link that
                            // already exists shows up as an error in that record's TableSync, not
                            // as an update.
                            DbUtils.SqlWrite(ref cmd, ArtTaxonsDb.Write, DbMessage.DB_BULK_INS, ref n, ref extra, false, false);
                        }
                        catch (RsaException exa)
                        {
                            // Recording the error instead of throwing keeps the loop going. The
                            // outer catch ladder therefore sees only failures outside the
                            // per-record writes.
                            ts.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exa.GetError(), exa.Message, exa.GetStackTrace());
                        }
                        catch (OdbcException exo)
                        {
                            int nativeError = 0;
                            if (exo.Errors.Count > 0)
                                nativeError = exo.Errors[0].NativeError;
                            ts.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, exo.Message, exo.StackTrace);
                        }
                        catch (Exception ex)
                        {
                            ts.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                        }
                        finally
                        {
                            // This runs in finally, so every input record yields exactly one
                            // TableSync, whether it succeeded or failed. The output keeps the
                            // input's order and count: 5 records in means RecordsTotal 5 out.
                            if (fj.Data == null)
                                fj.Data = new List<TableSync>();
                            fj.Data.Add(ts);
                            fj.RecordsTotal++;
                        }
                    }
                    conn.Close();
                }
            }
            catch (RsaException exa)
            {
                // Only errors outside the per-record try reach this handler, such as failures in
                // GetConnectionString or conn.Open. The per-record results gathered so far are
                // then discarded, and the client gets a single 500.
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exa.GetError(), exa.Message, exa.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException exo)
            {
                int nativeError = 0;
                if (exo.Errors.Count > 0)
                    nativeError = exo.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ha)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ha.GetType().FullName + ": " + ha.Message + "\n" + ha.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return fj;
        }

        /// <summary>
        /// Upsert of a batch of links. The response echoes the records as written.
        /// </summary>
        public FacileJson<ArtTaxonsDb> Post([System.Web.Http.FromBody] FacileJson<ArtTaxonsDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            FacileJson<ArtTaxonsDb> fj = new FacileJson<ArtTaxonsDb>();

            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    // The same command is passed to both Search and SqlWrite for every record in
                    // the batch.
                    OdbcCommand cmd = new OdbcCommand { Connection = conn };

                    foreach (ArtTaxonsDb n1 in value.Data)
                    {
                        // o receives the stored row when Search finds one. Only its
                        // atx_last_update is used, carried over into the record being written.
                        ArtTaxonsDb o = new ArtTaxonsDb();
                        object extra = null;
                        ArtTaxonsDb n = n1;
                        // Insert is the default and switches to update only when the lookup below
                        // finds a match. For example, posting article code A with taxon 7 inserts
                        // a new link when none exists, and updates and re-enables it when one
                        // does.
                        DbMessage msg = DbMessage.DB_INSERT;

                        // An existing link for the same article and taxon turns the insert into an
                        // update. This means posting a logically deleted link re-enables it
                        // instead of failing on a duplicate.
                        if (ArtTaxonsDb.Search(ref cmd, n1.atx_art_cod, n1.atx_txn_cod, ref o, false, false))
                        {
                            // On update, atx_disabled is forced back to false and the stored
                            // atx_last_update is carried over. The write then sees the timestamp
                            // the row currently has, not whatever the client sent.
                            n.atx_disabled = false;
                            n.atx_last_update = o.atx_last_update;
                            msg = DbMessage.DB_UPDATE;
                        }
                        // Any exception here aborts the whole request. Records written before the
                        // failing one stay written, because no transaction wraps the loop.
                        DbUtils.SqlWrite(ref cmd, ArtTaxonsDb.Write, msg, ref n, ref extra, true, false);

                        if (fj.Data == null)
                            fj.Data = new List<ArtTaxonsDb>();
                        // The response lists n after SqlWrite has received it by ref, so it
                        // reflects any change SqlWrite makes to the record.
                        fj.Data.Add(n);
                        fj.RecordsTotal++;
                    }
                    conn.Close();
                }
            }
            catch (RsaException exa)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exa.GetError(), exa.Message, exa.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException exo)
            {
                int nativeError = 0;
                if (exo.Errors.Count > 0)
                    nativeError = exo.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ha)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ha.GetType().FullName + ": " + ha.Message + "\n" + ha.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }

            return fj;
        }

        // PUT: api/arttaxons/put/<codart>/<codtxn>
        [HttpPut]
        [Route("api/arttaxons/put/{codart}/{codtxn}")]
        public FacileJson<ArtTaxonsDb> Put(string codart, int codtxn, [System.Web.Http.FromBody] FacileJson<ArtTaxonsDb> value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // The route names one resource, so any count other than 1 is a 400, including an empty
            // Data list.
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            FacileJson<ArtTaxonsDb> fj = new FacileJson<ArtTaxonsDb>();

            try
            {
                // The body's key fields must equal the route values exactly. codart is compared
                // without trimming, so a padded code in either the route or the body fails the
                // match.
                ArtTaxonsDb n = value.Data[0];
                // The key check runs inside the try but is rethrown unchanged by the
                // HttpResponseException catch, so it stays a 400.
                if (n.atx_art_cod != codart || n.atx_txn_cod != codtxn)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                object extra = null;
                // No existence check comes before this update, unlike Patch and Delete, which
                // answer 404 when Search finds nothing.
                DbUtils.SqlWrite(ArtTaxonsDb.Write, DbMessage.DB_UPDATE, ref n, ref extra, true);

                if (fj.Data == null)
                    fj.Data = new List<ArtTaxonsDb>();
                fj.Data.Add(n);
                fj.RecordsTotal++;
            }
            catch (RsaException exa)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exa.GetError(), exa.Message, exa.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException exo)
            {
                int nativeError = 0;
                if (exo.Errors.Count > 0)
                    nativeError = exo.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ha)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ha.GetType().FullName + ": " + ha.Message + "\n" + ha.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            return fj;
        }

        /// <summary>
        /// Partial update of one link identified by article code id and taxon code id1. The body is
        /// a generic single-record envelope.
        /// </summary>
        public FacileJson<ArtTaxonsDb> Patch(string id, int id1, [System.Web.Http.FromBody] GenericJson value)
        {
            if (value == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1)
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");

            FacileJson<ArtTaxonsDb> fj = new FacileJson<ArtTaxonsDb>();

            try
            {
                ArtTaxonsDb n = new ArtTaxonsDb();
                // No connection is opened in this action. Search receives a null command by ref.
                OdbcCommand cmd = null;

                // The stored record is loaded first so that MapField overlays only the fields
                // present in the body. Fields the client omits keep their stored values.
                if (!ArtTaxonsDb.Search(ref cmd, id, id1, ref n, false, false))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                DbUtils.MapField<ArtTaxonsDb>(ref n, value.Data[0]);
                // The key is checked after mapping, so a body that tries to change atx_art_cod or
                // atx_txn_cod is rejected with 400 instead of moving the link.
                if (n.atx_art_cod != id || n.atx_txn_cod != id1)
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");

                object extra = null;
                // Unlike Post, atx_last_update is not reset here, so the write receives the stored
                // timestamp unless the body supplies its own.
                DbUtils.SqlWrite(ArtTaxonsDb.Write, DbMessage.DB_UPDATE, ref n, ref extra, true);

                // A patch that disables the link returns an envelope with no data and RecordsTotal
                // 0. This signals that the record is no longer visible.
                if (!n.atx_disabled)
                {
                    if (fj.Data == null)
                        fj.Data = new List<ArtTaxonsDb>();
                    fj.Data.Add(n);
                    fj.RecordsTotal++;
                }
            }
            catch (RsaException exa)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exa.GetError(), exa.Message, exa.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException exo)
            {
                int nativeError = 0;
                if (exo.Errors.Count > 0)
                    nativeError = exo.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, exo.Message, exo.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ha)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ha.GetType().FullName + ": " + ha.Message + "\n" + ha.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            return fj;
        }

        // DELETE: api/arttaxons/delete/<codart>/<codtxn>
        [HttpDelete]
        [Route("api/arttaxons/delete/{codart}/{codtxn}")]
        public void Delete(string codart, int codtxn)
        {
            try
            {
                ArtTaxonsDb n = new ArtTaxonsDb();
                OdbcCommand cmd = null;

                // A missing link gives 404 before any write. The HttpResponseException catch below
                // rethrows it unchanged.
                if (!ArtTaxonsDb.Search(ref cmd, codart, codtxn, ref n, false, false))
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                object extra = null;
                // DB_DELETE receives the record that Search loaded, not a record built from the
                // route values.
                DbUtils.SqlWrite(ArtTaxonsDb.Write, DbMessage.DB_DELETE, ref n, ref extra, false);
            }
            catch (RsaException exa)
            {
                // CancelErr from the logical delete becomes 403 rather than 500. This lets the
                // client tell a refused delete apart from a failure.
                if (exa.ErrorCode == RsaException.CancelErr)
                {
                    RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exa.GetError(), exa.Message, exa.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, resp);
                }
                else
                {
                    // Every other RsaException code keeps the usual 500 status.
                    RsaResponse resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, exa.GetError(), exa.Message, exa.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
                }
            }
            catch (OdbcException exo)
            {
                int nativeError = 0;
                if (exo.Errors.Count > 0)
                    nativeError = exo.Errors[0].NativeError;
                RsaResponse resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, exo.Message, exo.StackTrace);
                // ODBC failures during the lookup or the delete are reported as 500 with the first
                // native error code, or 0 when the error list is empty.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ha)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ha.GetType().FullName + ": " + ha.Message + "\n" + ha.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
        }
    }
}
