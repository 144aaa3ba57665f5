/*
 * Exposes a Web API controller over the admin.picking table, whose rows hold a barcode, a
 * quantity, a user and a pic_pal_cod group code. Read actions either open an ODBC connection and
 * map each row into a PickingDb, or call PickingDb.Search, and they wrap the results in a
 * FacileJson envelope whose Data list is created lazily and whose RecordsTotal counts the rows.
 * Write actions validate the envelope and normalise records with DbUtils.Trim and ToUpper. They
 * then persist the records through DbUtils.SqlWrite with PickingDb.Write and a DbMessage
 * operation, and re-read the stored row for the response. Every action except Blank turns failures
 * into HttpResponseException through CreateHttpResponseException, and only Post takes a static
 * lock because it numbers new rows itself.
 */
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using Newtonsoft.Json;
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
    /// Lets browsers call every action in this class from any origin, with any request header and
    /// any HTTP method.
    /// </summary>
    [EnableCors(origins: "*", headers: "*", methods: "*")]
    public class PickingController : RsaApiController
    {
        /// <summary>
        /// Shared by all requests in this process. Post holds it while it reads the current
        /// pic_codice and inserts rows numbered from it, so two concurrent Posts in this process
        /// cannot compute the same new code. No other action takes it.
        /// </summary>
        private static readonly object PickingCodeLock = new object();

        // GET api/picking/blank
        [HttpGet]
        [Route("api/picking/blank")]
        public FacileJson<PickingDb> Blank()
        {
            // Definisco un oggetto di risposta
            var output = new FacileJson<PickingDb>();
            // Creo un nuovo record vuoto
            var value = new PickingDb();
            // Carico nella risposta il nuovo record
            if (output.Data == null)
            {
                output.Data = new List<PickingDb>();
            }
            // The template is a freshly constructed PickingDb. Unlike rows read from the database,
            // it is not passed through DbUtils.Initialize, so its fields hold whatever the
            // PickingDb constructor and initialisers give.
            output.Data.Add(value);
            // Set to 1 to match Data.Count; Post, Put and Patch reject incoming envelopes where
            // the two differ.
            output.RecordsTotal = 1;

            // Restituisce l'array dei dati di risposta
            return output;
        }

        // GET api/picking/getpalmari
        [HttpGet]
        [Route("api/picking/getpalmari")]
        public FacileJson<PickingDb> GetPalmari()
        {
            // Definisco un oggetto di risposta
            var output = new FacileJson<PickingDb>();
            // Lists one summary row per distinct pair of pic_pal_cod and pic_pal_desc, ordered by
            // code, with the number of picking rows in that group.
            try
            {
                using (OdbcConnection dbOdbc = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    dbOdbc.Open();
                    // Leggo i dati richiesti
                    using (OdbcCommand cmd = new OdbcCommand()
                    {
                        Connection = dbOdbc,
                        CommandText = DbUtils.QueryAdapt("SELECT pic_pal_cod, pic_pal_desc, COUNT(*) AS pic_quantita FROM admin.picking GROUP BY  pic_pal_cod, pic_pal_desc ORDER BY pic_pal_cod", 0)
                    })
                    using (OdbcDataReader dbOdbcReader = cmd.ExecuteReader())
                    {
                        while (dbOdbcReader.Read())
                        {
                            var obj = new PickingDb();
                            // Initialize runs before the three fields are assigned, so any
                            // defaults it sets cannot overwrite the values read from the row.
                            DbUtils.Initialize(ref obj);
                            obj.pic_pal_cod = dbOdbcReader.GetInt32(dbOdbcReader.GetOrdinal("pic_pal_cod"));
                            // pic_quantita here is COUNT(*), the number of rows in the group, not
                            // a sum of the stored quantities.
                            obj.pic_quantita = dbOdbcReader.GetDouble(dbOdbcReader.GetOrdinal("pic_quantita"));
                            // Builds the label from the zero-padded code, the trimmed description
                            // and the count: code 7, description 'BANCO ' and 12 rows give '007 -
                            // BANCO (12)'.
                            obj.pic_pal_desc = string.Format("{0:000} - ", obj.pic_pal_cod) + dbOdbcReader.GetString(dbOdbcReader.GetOrdinal("pic_pal_desc")).Trim()+ string.Format(" ({0})", obj.pic_quantita);
                            // Aggiungo il record alla risposta
                            if (output.Data == null)
                            {
                                // Data is created only when the first row arrives, so an empty
                                // table yields Data null and RecordsTotal 0 rather than an empty
                                // list.
                                output.Data = new List<PickingDb>();
                            }
                            output.Data.Add(obj);
                            output.RecordsTotal++;
                        }
                    }
                    dbOdbc.Close();
                }
            }
            catch (RsaException ex)
            {
                // An RsaException becomes a 500 whose JSON body holds the message and the single
                // code returned by GetError.
                var err = new ErrorJson<int>();
                err.Description = ex.Message;
                err.Errors = new List<int>();
                err.Errors.Add(ex.GetError());
                // The helper comes from the base class; throwing what it returns sends the given
                // status and JSON text to the client as the error response.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (OdbcException ex)
            {
                // An ODBC failure becomes a 500 carrying the message, the stack trace and the
                // NativeError of every entry in ex.Errors, in the order the driver listed them.
                var err = new ErrorJson<int>();
                err.Description = ex.Message + " " + ex.StackTrace;
                err.Errors = new List<int>();
                for (int i = 0; i < ex.Errors.Count; i++)
                {
                    err.Errors.Add(ex.Errors[i].NativeError);
                }
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (HttpResponseException ex)
            {
                // HttpResponseException already carries its own status and body, so it is only
                // logged and rethrown unchanged. C# requires this catch to precede the general
                // Exception catch, which would otherwise wrap it into a 500.
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception becomes a 500 with the message and stack trace but no Errors
                // list.
                var err = new ErrorJson<int>();
                err.Description = ex.Message + " " + ex.StackTrace;
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            finally
            {
            }

            // Reached only when no exception escaped. The finally block is empty, so cleanup
            // relies on the using statements.
            return output;
        }

        // GET: api/picking
        public FacileJson<PickingDb> Get()
        {
            // Definisco un oggetto di risposta
            var output = new FacileJson<PickingDb>();
            // Returns every picking row whose pic_codice is greater than 0, in whatever order the
            // database yields, since the query has no ORDER BY.
            try
            {
                using (OdbcConnection dbOdbc = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    dbOdbc.Open();
                    // Leggo i dati richiesti
                    using (OdbcCommand cmd = new OdbcCommand()
                    {
                        Connection = dbOdbc,
                        CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.picking WHERE pic_codice > 0", 0)
                    })
                    {
                        OdbcDataReader dbOdbcReader = cmd.ExecuteReader();
                        while (dbOdbcReader.Read())
                        {
                            var obj = new PickingDb();
                            DbUtils.Initialize(ref obj);
                            // Initialize prepares obj, then SqlRead copies the columns of the
                            // current SELECT * row into it; the same two-step pattern is used
                            // wherever a full PickingDb is read from a reader in this controller.
                            DbUtils.SqlRead<PickingDb>(ref dbOdbcReader, ref obj, null, false);
                            // Aggiungo il record alla risposta
                            if (output.Data == null)
                            {
                                output.Data = new List<PickingDb>();
                            }
                            output.Data.Add(obj);
                            // RecordsTotal grows with each appended row, so on success it equals
                            // Data.Count.
                            output.RecordsTotal++;
                        }
                        dbOdbcReader.Close();
                    }
                    dbOdbc.Close();
                }
            }
            catch (RsaException ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message;
                err.Errors = new List<int>();
                err.Errors.Add(ex.GetError());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (OdbcException ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message + " " + ex.StackTrace;
                err.Errors = new List<int>();
                for (int i = 0; i < ex.Errors.Count; i++)
                {
                    err.Errors.Add(ex.Errors[i].NativeError);
                }
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message + " " + ex.StackTrace;
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            finally
            {
            }

            return output;
        }

        // GET: api/picking/palmare
        [HttpGet]
        public FacileJson<PickingDb> Palmare(int id)
        {
            // Definisco un oggetto di risposta
            var output = new FacileJson<PickingDb>();
            // Returns all rows of one pic_pal_cod with the most recent pic_last_update first, and
            // ties ordered by pic_codice descending. An id with no rows yields Data null and
            // RecordsTotal 0, not a 404.
            try
            {
                using (OdbcConnection dbOdbc = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    dbOdbc.Open();
                    // Leggo i dati richiesti
                    using (OdbcCommand cmd = new OdbcCommand()
                    {
                        Connection = dbOdbc,
                        CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.picking WHERE pic_pal_cod = ? ORDER BY pic_last_update DESC, pic_codice DESC", 0)
                    })
                    {
                        // ODBC placeholders are positional, so the name given to Add is not
                        // matched against the query; only the order of the Add calls binds id to
                        // the single ?.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Int).Value = id;
                        OdbcDataReader dbOdbcReader = cmd.ExecuteReader();
                        while (dbOdbcReader.Read())
                        {
                            var obj = new PickingDb();
                            DbUtils.Initialize(ref obj);
                            DbUtils.SqlRead<PickingDb>(ref dbOdbcReader, ref obj, null, false);
                            // Aggiungo il record alla risposta
                            if (output.Data == null)
                            {
                                output.Data = new List<PickingDb>();
                            }
                            output.Data.Add(obj);
                            output.RecordsTotal++;
                        }
                        dbOdbcReader.Close();
                    }
                    dbOdbc.Close();
                }
            }
            catch (RsaException ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message;
                err.Errors = new List<int>();
                err.Errors.Add(ex.GetError());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (OdbcException ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message + " " + ex.StackTrace;
                err.Errors = new List<int>();
                for (int i = 0; i < ex.Errors.Count; i++)
                {
                    err.Errors.Add(ex.Errors[i].NativeError);
                }
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message + " " + ex.StackTrace;
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            finally
            {
            }

            return output;
        }

        // GET: api/picking/123
        [HttpGet]
        public FacileJson<PickingDb> Get(int id)
        {
            // Definisco un oggetto di risposta
            var output = new FacileJson<PickingDb>();
            // Carico il record richiesto
            try
            {
                var obj = new PickingDb();
                // Search receives a null command here, while Post and Patch pass one bound to
                // their open connection. The action treats a true result as the record having been
                // loaded into obj.
                OdbcCommand cmd = null;
                if (PickingDb.Search(ref cmd, id, ref obj, false))
                {
                    if (output.Data == null)
                    {
                        output.Data = new List<PickingDb>();
                    }
                    output.Data.Add(obj);
                    output.RecordsTotal++;
                }
            }
            catch (RsaException ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message;
                err.Errors = new List<int>();
                err.Errors.Add(ex.GetError());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (OdbcException ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message + " " + ex.StackTrace;
                err.Errors = new List<int>();
                for (int i = 0; i < ex.Errors.Count; i++)
                {
                    err.Errors.Add(ex.Errors[i].NativeError);
                }
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message + " " + ex.StackTrace;
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            finally
            {
            }

            // This check sits after the try block, so the 404 does not pass through the
            // HttpResponseException catch and is not logged. A missing id returns NotFound with
            // 'Record non trovato' followed by the id.
            if (output.RecordsTotal == 0)
            {
                var err = new ErrorJson<int>();
                err.Description = "Record non trovato : " + id.ToString();
                throw CreateHttpResponseException(HttpStatusCode.NotFound, JsonConvert.SerializeObject(err));
            }

            return output;
        }

        // POST api/picking
        public FacileJson<PickingDb> Post([FromBody] FacileJson<PickingDb> value)
        {
            // Envelope checks run before any database work: a null body, a null Data list, or a
            // RecordsTotal that differs from Data.Count each give 400. Unlike Put and Patch, any
            // number of records is accepted; zero records still runs the code query and returns
            // Data null.
            if (value == null)
            {
                var err = new ErrorJson<int>();
                err.Description = "Null input value";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }
            if (value.Data == null)
            {
                var err = new ErrorJson<int>();
                err.Description = "Null Data value";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }
            if (value.Data.Count != value.RecordsTotal)
            {
                var err = new ErrorJson<int>();
                err.Description = "Il numero di record non corrispondente";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }

            var response = new FacileJson<PickingDb>();
            try
            {
                // The lock has no braces and spans the whole using block. Reading the current code
                // and inserting every new row of the batch therefore happen without another Post
                // interleaving.
                lock (PickingCodeLock)
                using (OdbcConnection dbOdbc = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    dbOdbc.Open();
                    // Creo i dati
                    OdbcCommand cmd = new OdbcCommand() { Connection = dbOdbc };
                    // Cerco il primo id utilizzabile
                    int newId = 0;
                    // newId ends as the pic_codice of the last row the reader returns, or stays 0
                    // if the table is empty; in that case the first inserted row gets code 1.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT pic_codice FROM admin.picking ORDER BY pic_codice DESC", 1);
                    OdbcDataReader dbOdbcReader = cmd.ExecuteReader();
                    while (dbOdbcReader.Read())
                    {
                        newId = dbOdbcReader.GetInt32(dbOdbcReader.GetOrdinal("pic_codice"));
                    }
                    dbOdbcReader.Close();

                    // Each incoming record is either merged into an existing row with the same
                    // barcode and palmare, or inserted as a new row; the stored result is then
                    // re-read into the response.
                    foreach (var data in value.Data)
                    {
                        // obj starts as the caller's own object from value.Data, so the insert
                        // branch changes that instance in place.
                        var obj = data;
                        bool found = false;
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.picking WHERE pic_barcode = ? AND pic_pal_cod = ?", 1);
                        cmd.Parameters.Clear();
                        // Barcode and palmare are bound in the order of the two placeholders. Trim
                        // and ToUpper are applied only later, so the barcode is compared exactly
                        // as the caller sent it.
                        cmd.Parameters.Add("@barcode", OdbcType.Char).Value = obj.pic_barcode;
                        cmd.Parameters.Add("@palmare", OdbcType.Int).Value = obj.pic_pal_cod;
                        dbOdbcReader = cmd.ExecuteReader();
                        while (dbOdbcReader.Read())
                        {
                            // With one matching row, obj is replaced by the stored row, keeping
                            // only the incoming user and adding the incoming quantity: stored 5
                            // plus incoming 3 writes 8.
                            string user = obj.pic_user;
                            double quantita = obj.pic_quantita;
                            obj = new PickingDb();
                            DbUtils.Initialize(ref obj);
                            DbUtils.SqlRead<PickingDb>(ref dbOdbcReader, ref obj, null, false);
                            obj.pic_quantita += quantita;
                            obj.pic_user = user;
                            found = true;
                        }
                        dbOdbcReader.Close();

                        if (found)
                        {
                            // Aggiorno i dati
                            object pReturn = null;
                            // Trim and ToUpper run before every non-delete write in this
                            // controller, so stored text is normalised the same way whichever
                            // action wrote it.
                            DbUtils.Trim<PickingDb>(ref obj);
                            DbUtils.ToUpper<PickingDb>(ref obj);
                            // DB_UPDATE writes the merged row, which still has its stored
                            // pic_codice, so the re-read below finds it. The stored pic_flag and
                            // pic_unused are kept on this branch.
                            DbUtils.SqlWrite<PickingDb, object>(PickingDb.Write, DbMessage.DB_UPDATE, ref obj, ref pReturn, false);
                        }
                        else
                        {
                            // Verifico l'articolo
                            bool verifyOk = true;
                            // Verification runs only for new rows and only when the incoming
                            // record sets pic_verify. Otherwise verifyOk stays true and the insert
                            // proceeds.
                            if (obj.pic_verify)
                            {
                                verifyOk = false;
                                // The barcode passes if it resolves to an article in one of three
                                // ways, tried in order. It can be an article code in ArtAnagDb, an
                                // alternative barcode in BarcodeDb whose bar_codart is an article,
                                // or a supplier code in admin.artfor mapping to exactly one
                                // afo_codart.
                                var article = new ArtAnagDb();
                                // Cerco nell'anagrafica articoli
                                if (ArtAnagDb.Search(ref cmd, obj.pic_barcode, ref article, false, false) == true)
                                {
                                    verifyOk = true;
                                }
                                // E' un barcode alternativo ? Cerco il codice articolo
                                else
                                {
                                    var bar = new BarcodeDb();
                                    // If BarcodeDb knows the barcode but its bar_codart is not in
                                    // ArtAnagDb, verification fails without the supplier lookup,
                                    // because that lookup sits in this if's else branch.
                                    if (BarcodeDb.Search(ref cmd, obj.pic_barcode, ref bar, false, false) == true)
                                    {
                                        if (ArtAnagDb.Search(ref cmd, bar.bar_codart, ref article, false, false) == true)
                                        {
                                            verifyOk = true;
                                        }
                                    }
                                    // E' un articolo fornitore ? Cerco il codice articolo
                                    else
                                    {
                                        // The shared cmd is reused, so its previous text and
                                        // parameters are replaced before this query runs.
                                        cmd.CommandText = DbUtils.QueryAdapt("SELECT afo_codart FROM admin.artfor WHERE afo_artfor = ?", 2);
                                        cmd.Parameters.Clear();
                                        cmd.Parameters.Add("@artfor", OdbcType.Char).Value = obj.pic_barcode;
                                        var articoli = new List<string>();
                                        dbOdbcReader = cmd.ExecuteReader();
                                        while (dbOdbcReader.Read())
                                        {
                                            string codart = dbOdbcReader.GetString(dbOdbcReader.GetOrdinal("afo_codart")).Trim();
                                            articoli.Add(codart);
                                        }
                                        dbOdbcReader.Close();
                                        // Zero rows, or two or more rows even when they share the
                                        // same afo_codart, leave verifyOk false.
                                        if (articoli.Count == 1)
                                        {
                                            if (ArtAnagDb.Search(ref cmd, articoli[0], ref article, false, false) == true)
                                            {
                                                verifyOk = true;
                                            }
                                        }
                                    }
                                }
                            }
                            // Errore di Verifica
                            if (verifyOk == false)
                            {
                                // The exception leaves the batch loop at once and reaches the
                                // RsaException catch below, which answers 500 with ArticoloErr and
                                // ArticoloMsg. SqlWrite has already been called for any earlier
                                // records of the same batch.
                                throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                            }
                            // Aggiungo il record alla risposta
                            object pReturn = null;
                            // New codes count up from newId: with newId 41, a batch inserting
                            // three records assigns 42, 43 and 44.
                            obj.pic_codice = newId + 1;
                            // pic_flag and pic_unused are reset on insert, just as Put and Patch
                            // reset them before an update.
                            obj.pic_flag = 0;
                            obj.pic_unused = "";
                            DbUtils.Trim<PickingDb>(ref obj);
                            DbUtils.ToUpper<PickingDb>(ref obj);
                            DbUtils.SqlWrite<PickingDb, object>(PickingDb.Write, DbMessage.DB_INSERT, ref obj, ref pReturn, false);
                            // newId takes the code from obj after the write, so the next insert in
                            // the batch numbers from the value obj holds once SqlWrite returns.
                            newId = obj.pic_codice;
                        }

                        // Leggo il valore inserito/aggiornato
                        if (PickingDb.Search(ref cmd, obj.pic_codice, ref obj, false))
                        {
                            // Aggiungo il record alla risposta
                            if (response.Data == null)
                            {
                                // A record that Search cannot find after its write is left out of
                                // the response, so response.RecordsTotal can be smaller than the
                                // number of records sent.
                                response.Data = new List<PickingDb>();
                            }
                            response.Data.Add(obj);
                            response.RecordsTotal++;
                        }
                    }
                    dbOdbc.Close();
                }
            }
            catch (RsaException ex)
            {
                // Post reports errors as an RsaResponse with an ExceptionsType tag, a code, the
                // message and a stack trace, unlike the ErrorJson bodies used by its own
                // validation and by the other actions.
                var resp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (OdbcException ex)
            {
                // Only the first ODBC NativeError is kept; err stays 0 when the exception carries
                // no error entries.
                int err = 0;
                if (ex.Errors.Count > 0)
                {
                    err = ex.Errors[0].NativeError;
                }
                var resp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var resp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, resp);
            }
            finally
            {
            }

            return response;
        }

        // PUT api/picking/123
        public FacileJson<PickingDb> Put(int id, [FromBody] FacileJson<PickingDb> value)
        {
            // Put replaces a whole record. After the same null and count checks as Post, the
            // envelope must hold exactly one record.
            if (value == null)
            {
                var err = new ErrorJson<int>();
                err.Description = "Null input value";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }
            if (value.Data == null)
            {
                var err = new ErrorJson<int>();
                err.Description = "Null Data value";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }
            if (value.Data.Count != value.RecordsTotal)
            {
                var err = new ErrorJson<int>();
                err.Description = "Il numero di record non corrispondente";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }
            if (value.Data.Count != 1)
            {
                var err = new ErrorJson<int>();
                err.Description = "Il numero di record non valido";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }

            var output = new FacileJson<PickingDb>();
            try
            {
                // Verifico la corrispondenza dell'id
                var obj = value.Data[0];
                // The route id and the body's pic_codice must agree. The 400 thrown here passes
                // through the HttpResponseException catch, so it is logged before it reaches the
                // client.
                if (obj.pic_codice != id)
                {
                    var err = new ErrorJson<int>();
                    err.Description = "Id risorsa non corrisponde all'id dei dati";
                    throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
                }

                // Aggiorno i dati
                obj.pic_flag = 0;
                // DB_UPDATE writes every field of the body, so fields the client omitted are
                // written with whatever the deserialised PickingDb holds for them. Patch is the
                // action that starts from the stored row.
                obj.pic_unused = "";
                DbUtils.Trim<PickingDb>(ref obj);
                DbUtils.ToUpper<PickingDb>(ref obj);
                object pReturn = null;
                DbUtils.SqlWrite<PickingDb, object>(PickingDb.Write, DbMessage.DB_UPDATE, ref obj, ref pReturn, false);

                // Leggo il valore inserito/aggiornato
                OdbcCommand cmd = null;
                // The row is re-read after the update so the response shows the stored, normalised
                // values; a missing row at this point gives 404.
                if (PickingDb.Search(ref cmd, obj.pic_codice, ref obj, false) == false)
                {
                    var err = new ErrorJson<int>();
                    err.Description = "Risorsa non trovata";
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, JsonConvert.SerializeObject(err));
                }

                // Aggiungo il record alla risposta
                if (output.Data == null)
                {
                    output.Data = new List<PickingDb>();
                }
                output.Data.Add(obj);
                output.RecordsTotal++;

            }
            catch (RsaException ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message;
                err.Errors = new List<int>();
                err.Errors.Add(ex.GetError());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (OdbcException ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message + " " + ex.StackTrace;
                err.Errors = new List<int>();
                for (int i = 0; i < ex.Errors.Count; i++)
                {
                    err.Errors.Add(ex.Errors[i].NativeError);
                }
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message + " " + ex.StackTrace;
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            finally
            {
            }

            return output;
        }

        // PATCH api/picking/123
        public FacileJson<PickingDb> Patch(int id, [FromBody] GenericJson value)
        {
            // Patch starts from the stored row loaded by id and maps the single GenericJson Data
            // entry onto it with MapField before writing. The envelope checks match Put's.
            if (value == null)
            {
                var err = new ErrorJson<int>();
                err.Description = "Null input value";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }
            if (value.Data == null)
            {
                var err = new ErrorJson<int>();
                err.Description = "Null Data value";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }
            if (value.Data.Count != value.RecordsTotal)
            {
                var err = new ErrorJson<int>();
                err.Description = "Numero di record non corrispondente";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }
            if (value.Data.Count != 1)
            {
                var err = new ErrorJson<int>();
                err.Description = "Il numero di record non valido";
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
            }

            var output = new FacileJson<PickingDb>();
            try
            {
                using (OdbcConnection dbOdbc = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    dbOdbc.Open();
                    // The command is bound to this connection and reused by both Search calls
                    // below.
                    OdbcCommand cmd = new OdbcCommand() { Connection = dbOdbc };

                    // Carico il valore da aggiornare
                    var obj = new PickingDb();
                    // Loading first gives 404 for an unknown id before anything is mapped or
                    // written.
                    if (PickingDb.Search(ref cmd, id, ref obj, false) == false)
                    {
                        var err = new ErrorJson<int>();
                        err.Description = "Risorsa non trovata";
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, JsonConvert.SerializeObject(err));
                    }

                    // Mappo i dati
                    DbUtils.MapField<PickingDb>(ref obj, value.Data[0]);

                    // Verifico la corrispondenza dell'id
                    if (obj.pic_codice != id)
                    {
                        // Checked after mapping, so a patch that sets a different pic_codice is
                        // rejected with 400 and nothing is written.
                        var err = new ErrorJson<int>();
                        err.Description = "Id risorsa non corrisponde all'id dei dati";
                        throw CreateHttpResponseException(HttpStatusCode.BadRequest, JsonConvert.SerializeObject(err));
                    }

                    // Aggiorno i dati
                    obj.pic_flag = 0;
                    obj.pic_unused = "";
                    DbUtils.Trim<PickingDb>(ref obj);
                    DbUtils.ToUpper<PickingDb>(ref obj);
                    object pReturn = null;
                    DbUtils.SqlWrite<PickingDb, object>(PickingDb.Write, DbMessage.DB_UPDATE, ref obj, ref pReturn, false);

                    // Leggo il valore inserito/aggiornato
                    if (PickingDb.Search(ref cmd, obj.pic_codice, ref obj, false) == false)
                    {
                        var err = new ErrorJson<int>();
                        err.Description = "Risorsa non trovata";
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, JsonConvert.SerializeObject(err));
                    }

                    // Aggiungo il record alla risposta
                    if (output.Data == null)
                    {
                        output.Data = new List<PickingDb>();
                    }
                    output.Data.Add(obj);
                    output.RecordsTotal++;

                    dbOdbc.Close();
                }
            }
            catch (RsaException ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message;
                err.Errors = new List<int>();
                err.Errors.Add(ex.GetError());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (OdbcException ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message + " " + ex.StackTrace;
                err.Errors = new List<int>();
                for (int i = 0; i < ex.Errors.Count; i++)
                {
                    err.Errors.Add(ex.Errors[i].NativeError);
                }
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message + " " + ex.StackTrace;
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            finally
            {
            }

            return output;
        }

        // DELETE: api/picking/123
        [HttpDelete]
        public FacileJson<PickingDb> Delete(int id)
        {
            // Definisco un oggetto di risposta
            var output = new FacileJson<PickingDb>();
            // Elimino il record specificato
            try
            {
                // Carico il valore da eliminare
                var obj = new PickingDb();
                OdbcCommand cmd = null;
                // The row is loaded before deleting, so an unknown id returns 404 and the response
                // can carry the deleted record's last stored values.
                if (PickingDb.Search(ref cmd, id, ref obj, false) == false)
                {
                    var err = new ErrorJson<int>();
                    err.Description = "Risorsa non trovata";
                    throw CreateHttpResponseException(HttpStatusCode.NotFound, JsonConvert.SerializeObject(err));
                }

                // Elimino il dato
                object pReturn = null;
                // DB_DELETE is given the loaded obj, so the write works on the stored row rather
                // than on anything the client sent.
                DbUtils.SqlWrite<PickingDb, object>(PickingDb.Write, DbMessage.DB_DELETE, ref obj, ref pReturn, false);

                // Aggiungo il record alla risposta
                if (output.Data == null)
                {
                    output.Data = new List<PickingDb>();
                }
                output.Data.Add(obj);
                output.RecordsTotal++;
            }
            catch (RsaException ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message;
                err.Errors = new List<int>();
                err.Errors.Add(ex.GetError());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (OdbcException ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message + " " + ex.StackTrace;
                err.Errors = new List<int>();
                for (int i = 0; i < ex.Errors.Count; i++)
                {
                    err.Errors.Add(ex.Errors[i].NativeError);
                }
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message + " " + ex.StackTrace;
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            finally
            {
            }

            return output;
        }

        // DELETE: api/picking/deleteall/123
        [HttpDelete]
        public FacileJson<PickingDb> DeleteAll(int id)
        {
            // Definisco un oggetto di risposta
            var output = new FacileJson<PickingDb>();
            // Elimino i record del palmare specificato
            try
            {
                // Elimino palmare
                var obj = new PickingDb();
                // Only pic_pal_cod is set before the DB_DELETE_ALL write; all other fields stay as
                // the new PickingDb has them.
                obj.pic_pal_cod = id;
                object pReturn = null;
                DbUtils.SqlWrite<PickingDb, object>(PickingDb.Write, DbMessage.DB_DELETE_ALL, ref obj, ref pReturn, false);
                // RecordsTotal becomes 1 and Data stays null, whatever number of rows the write
                // removed. The response only shows that the call finished without an exception.
                output.RecordsTotal++;
            }
            catch (RsaException ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message;
                err.Errors = new List<int>();
                err.Errors.Add(ex.GetError());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (OdbcException ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message + " " + ex.StackTrace;
                err.Errors = new List<int>();
                for (int i = 0; i < ex.Errors.Count; i++)
                {
                    err.Errors.Add(ex.Errors[i].NativeError);
                }
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var err = new ErrorJson<int>();
                err.Description = ex.Message + " " + ex.StackTrace;
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, JsonConvert.SerializeObject(err));
            }
            finally
            {
            }

            return output;
        }
    }
}
