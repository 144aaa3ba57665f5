using Chilkat;
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri;
using FacileWebApiService.Models.Rentri.Fir;
using FacileWebApiService.ViewModel;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Serilog;
using Syncfusion.Pdf;
using Syncfusion.Pdf.Graphics;
using Syncfusion.Pdf.Parsing;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Drawing;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using System.Web.Http.ExceptionHandling;
using System.Web.Hosting;
using static FacileWebApiService.Helpers.RsaException;

namespace FacileWebApiService.Controller.Rentri.Fir
{
    /// <summary>
    /// Classe controller per l API Fir Cartaceo
    /// </summary>
	[EnableCors(origins: "*", headers: "*", methods: "*")]
    public class FirCartaceoController : RsaApiController
    {
        /// <summary>
        /// Horizontal correction in millimetres that ConvertMmToPoints adds when x is true. At 0
        /// every X coordinate in Print, and every RectangleF Y that uses the default x = true,
        /// converts without any shift.
        /// </summary>
        private const float Xoffset = 0;
        /// <summary>
        /// Vertical correction in millimetres that ConvertMmToPoints adds when x is false. Print
        /// passes false for the Y of the PointF check marks and of a few rectangles, so -2 moves
        /// those marks 2 mm up the page compared with a plain conversion.
        /// </summary>
        private const float Yoffset = -2f;

        /// <summary>
        /// Converte un valore in millimetri in punti usando la formula `mm * 72 / 25.4`.
        /// Se il parametro `x` è vero, aggiunge l'offset X (attualmente 0), altrimenti l'offset Y.
        /// </summary>
        /// <param name="mm">Il valore in millimetri da convertire.</param>
        /// <param name="x">Indica se usare l'offset X (vero) o Y (falso).</param>
        /// <returns>Il valore in punti dopo la conversione.</returns>
        public static float ConvertMmToPoints(float mm, bool x = true)
        {
            // The offset is added in millimetres before the unit conversion, so the -2 mm Y
            // correction becomes about -5.67 points in the final coordinate.
            if (x) mm += Xoffset;
            else mm += Yoffset;
            // 72 points per inch divided by 25.4 mm per inch gives about 2.8346 points per
            // millimetre. For example ConvertMmToPoints(83) = 83 * 72 / 25.4 ≈ 235.28 pt, and
            // ConvertMmToPoints(22f, false) computes (22 - 2) * 72 / 25.4 ≈ 56.69 pt.
            return (float)(mm * 72f / 25.4);
        }

        /// <summary>
        /// Restituisce un nuovo Fir cartaceo precompilato con i valori di default
        /// </summary>
        /// <returns>Il Fir cartaceo precompilato</returns>
        [HttpGet]
        [Route("api/fir/fir-cartaceo/blank")]
        public FacileJson<FirCartaceoDb> Blank()
        {
            try
            {
                // One connection per request, disposed by the using block even when a lookup
                // throws. The single OdbcCommand below is reused for every query in this method,
                // so its text and parameters are replaced before each use.
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();
                    OdbcCommand cmd = new OdbcCommand() { Connection = connection };

                    FirCartaceoDb ret = new FirCartaceoDb();
                    // fir_id starts at 1 and the current maximum is added below, so the proposed
                    // id is one past the highest stored id. fir_data_emissione stays null, and the
                    // unit "kg" matches the KG box that Print compares without regard to case.
                    ret.fir_id = 1;
                    ret.fir_data_emissione = null;
                    ret.fir_um = "kg";

                    // COALESCE turns the NULL maximum of an empty table into 0, so the first form
                    // gets id 1; with a maximum of 41 the blank record gets 42. The id is only a
                    // proposal: Post reads the maximum again and assigns its own ids when saving.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(fir_id),0) AS codice FROM admin.fircartaceo ");
                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // The aggregate returns a single row, so this runs once and adds the
                        // maximum to the preset 1.
                        ret.fir_id += reader.GetInt32(reader.GetOrdinal("codice"));
                    }
                    reader.Close();

                    // Codice dell'emittente (Trasportatore)
                    var cli = new ClientiDb();
                    // Looks up the client whose codice fiscale equals the RentriCertIssuer option,
                    // the same value used as the JWT Issuer in the remote calls, and fills it in
                    // as the carrier. When no client matches, every vet_ field keeps its default
                    // and the producer block below is skipped as well.
                    if (ClientiDb.SearchCodfis(ref cmd, DbUtils.GetStartupOptions().RentriCertIssuer, ref cli))
                    {
                        ret.fir_vet = cli.cli_codice;
                        ret.vet_desc = cli.cli_desc;
                        ret.vet_codfis = cli.cli_codfis;
                        ret.vet_albo_gest_amb = cli.cli_albo_gest_amb;

                        // Se l'emittente e anche il produttore
                        if (DbUtils.GetStartupOptions().RentriProduttoreFirAuto)
                        {
                            // With RentriProduttoreFirAuto set, the carrier client is also copied
                            // into the producer fields, so one party fills both roles on the form.
                            ret.fir_cli = cli.cli_codice;
                            ret.cli_desc = cli.cli_desc;
                            ret.cli_codfis = cli.cli_codfis;
                            ret.cli_albo_gest_amb = cli.cli_albo_gest_amb;

                            // Cerca sua destinazione produttore
                            cmd.Parameters.Clear();
                            // The two question marks are positional ODBC parameters, bound in the
                            // order the Add calls below appear: dst_rel receives 10 and
                            // dst_cli_for receives the client code. Swapping the Add calls would
                            // swap the values. Clearing the collection first drops any parameters
                            // left by earlier lookups on this shared command.
                            cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.destina1 WHERE dst_rel = ? AND dst_cli_for = ? ORDER BY dst_codice", 1, 0);
                            cmd.Parameters.Add("@rel", OdbcType.SmallInt).Value = (Int16)10;
                            cmd.Parameters.Add("@codice", OdbcType.Int).Value = cli.cli_codice;
                            reader = cmd.ExecuteReader();
                            // Each destination row rebuilds fir_unita_locale from scratch, so with
                            // several rows the last one in dst_codice order is kept.
                            while (reader.Read())
                            {
                                DestinatariDb dst = new DestinatariDb();
                                DbUtils.SqlRead(ref reader, ref dst);

                                // Stabilimento del produttore
                                ret.fir_unita_locale = dst.dst_indirizzo ?? "";
                                if (!string.IsNullOrWhiteSpace(dst.dst_cap))
                                    ret.fir_unita_locale += " - " + dst.dst_cap + " " + dst.dst_citta;
                                else ret.fir_unita_locale += " - " + dst.dst_citta;
                                if (!string.IsNullOrWhiteSpace(dst.dst_prov))
                                    ret.fir_unita_locale += " (" + dst.dst_prov + ")";
                                ret.fir_unita_locale = ret.fir_unita_locale.Trim();
                            }
                            // The reader is closed before the shared command runs the next lookup
                            // in ProvenienzeDb.Search.
                            reader.Close();
                        }
                    }

                    var prv = new ProvenienzeDb();
                    // Looks up the provenance record with key 2 and copies its id, code and name;
                    // when nothing is found the three fields keep their defaults. The
                    // physical-state lookup below follows the same pattern.
                    if (ProvenienzeDb.Search(ref cmd, 2, ref prv))
                    {
                        ret.fir_prv = prv.prv_id;
                        ret.prv_code = prv.prv_code;
                        ret.prv_name = prv.prv_name;
                    }

                    var stf = new StatoFisicoDb();
                    if (StatoFisicoDb.Search(ref cmd, 2, ref stf))
                    {
                        ret.fir_stf = stf.stf_id;
                        ret.stf_code = stf.stf_code;
                        ret.stf_name = stf.stf_name;
                    }

                    // Closed before the response is built; the using block would also dispose it
                    // if anything above had thrown.
                    connection.Close();

                    FacileJson<FirCartaceoDb> json = new FacileJson<FirCartaceoDb>();
                    if (json.Data == null) json.Data = new List<FirCartaceoDb>();
                    json.Data.Add(ret);
                    // A blank request always answers with exactly one record, so RecordsTotal ends
                    // at 1.
                    json.RecordsTotal++;
                    return json;
                }
            }
            catch (RsaException e)
            {
                // RsaException is reported as 500 with the application error code from GetError
                // and its own stack trace text.
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException e)
            {
                int codice = 0;
                // ODBC errors carry a list of driver errors; the native code of the first one is
                // reported, or 0 when the driver gives none.
                if (e.Errors.Count > 0) codice = e.Errors[0].NativeError;
                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException e)
            {
                // Responses thrown on purpose with CreateHttpResponseException inside the try
                // arrive here and are logged and rethrown with their original status. This catch
                // has to stay before catch (Exception), otherwise those responses would be wrapped
                // into a generic 500.
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                // Any other exception becomes a generic 500 with code 0.
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Restituisce un elenco di cartacei Fir filtrati, ordinati e paginati.
        /// Consente di passare filtri, ordinamento, paginazione e ricerca, e di recuperare anche il conteggio totale.
        /// </summary>
        /// <param name="top">Numero massimo di record da restituire.</param>
        /// <param name="skip">Numero di record da saltare per paginazione.</param>
        /// <param name="orderby">Colonna e direzione di ordinamento.</param>
        /// <param name="search">Parola da cercare nei campi principali.</param>
        /// <param name="filter">Filtro SQL aggiuntivo.</param>
        /// <param name="inlinecount">Se true, restituisce anche il conteggio totale.</param>
        /// <param name="joined">Se true, include la query con join.</param>
        /// <returns>Lista di oggetti FirCartaceoDb più eventuale conteggio totale.</returns>
        [HttpGet]
        [Route("api/fir/fir-cartaceo/get")]
        public FacileJson<FirCartaceoDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false)
        {
            try
            {
                // filter is appended as SQL text inside the WHERE clause below, so it is first
                // checked by SqlDangerCheck; a hit raises an RsaException, which the catch below
                // reports as 500.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<FirCartaceoDb> json = new FacileJson<FirCartaceoDb>();

                    connection.Open();
                    OdbcCommand cmd = new OdbcCommand() { Connection = connection };
                    // The search text is uppercased and turned into a quoted literal by SqlQuote,
                    // then compared with LIKE in both the count and the page query. An empty or
                    // blank search yields "" and no search clause is added.
                    string _search = string.IsNullOrWhiteSpace(search) ? "" : $"{search.ToUpper().SqlQuote(true, true, true)}";

                    string query;
                    long filteredRecordsCount = 0;
                    // The count query runs only with inlinecount. It applies the same base
                    // condition, filter and search as the page query but has no ORDER BY and no
                    // paging, so it counts every matching row.
                    if (inlinecount)
                    {
                        if (joined)
                        {
                            // The joined count includes clienti1 and codici_eer so that the search
                            // clause can also match cli_desc, eer_code and eer_name.
                            query = @"
							SELECT COUNT(*) 
							FROM admin.fircartaceo
							LEFT JOIN admin.clienti1 ON fir_cli = cli_codice
							LEFT JOIN admin.codici_eer ON fir_eer = eer_id";
                        }
                        else
                        {
                            query = $"SELECT COUNT(*) FROM admin.fircartaceo";
                        }

                        // fir_id > 0 is always present, which lets filter and search be appended
                        // with AND; the filter sits in parentheses so any OR inside it stays
                        // inside its own group.
                        if (string.IsNullOrWhiteSpace(filter)) query += $" WHERE fir_id > 0";
                        else query += $" WHERE fir_id > 0 AND ({filter})";

                        if (!string.IsNullOrWhiteSpace(search))
                        {
                            if (joined)
                                query += $" AND (fir_numero LIKE {_search} OR fir_identificativo LIKE {_search} OR cli_desc LIKE {_search} OR eer_code LIKE {_search} OR eer_name LIKE {_search})";
                            else
                                query += $" AND (fir_numero LIKE {_search} OR fir_identificativo LIKE {_search})";
                        }

                        cmd.CommandText = DbUtils.QueryAdapt(query);
                        // ExecuteScalar returns the COUNT value; Convert.ToInt64 accepts whatever
                        // numeric type the driver returns for it.
                        filteredRecordsCount = Convert.ToInt64(cmd.ExecuteScalar());
                    }

                    // The page query is FirCartaceoDb.GetJoinQuery() when joined and a plain
                    // select of the table otherwise; the same WHERE construction as the count
                    // query follows.
                    query = joined ? FirCartaceoDb.GetJoinQuery() : "SELECT * FROM admin.fircartaceo";

                    if (string.IsNullOrWhiteSpace(filter)) query += $" WHERE fir_id > 0";
                    else query += $" WHERE fir_id > 0 AND ({filter})";

                    if (!string.IsNullOrWhiteSpace(search))
                    {
                        if (joined)
                            query += $" AND (fir_numero LIKE {_search} OR fir_identificativo LIKE {_search} OR cli.cli_desc LIKE {_search} OR eer_code LIKE {_search} OR eer_name LIKE {_search})";
                        else
                            query += $" AND (fir_numero LIKE {_search} OR fir_identificativo LIKE {_search})";
                    }

                    // Without orderby the newest ids come first. A custom orderby is appended only
                    // when IsOrderByList accepts it; otherwise the 400 raised here passes through
                    // the HttpResponseException catch unchanged.
                    if (string.IsNullOrWhiteSpace(orderby)) query += $" ORDER BY fir_id DESC";
                    else if (!orderby.IsOrderByList()) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                    else query += $" ORDER BY {orderby}";

                    // top and skip are handed to QueryAdapt together with the text, so paging is
                    // applied there and not in this method.
                    cmd.CommandText = DbUtils.QueryAdapt(query, top, skip);
                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        FirCartaceoDb rec = new FirCartaceoDb();
                        // Plain selects pass GetJoinExcludeFields() as the exclusion list for
                        // SqlRead, while joined reads pass null so that every column returned by
                        // the join is mapped.
                        DbUtils.SqlRead(ref reader, ref rec, joined ? null : FirCartaceoDb.GetJoinExcludeFields());

                        // Data is created lazily, so an empty result leaves Data null and
                        // RecordsTotal 0.
                        if (json.Data == null) json.Data = new List<FirCartaceoDb>();
                        json.Data.Add(rec);
                        json.RecordsTotal++;
                    }
                    reader.Close();
                    connection.Close();

                    // With inlinecount the page size is replaced by the filtered total: 250
                    // matching rows with top 50 return 50 records and RecordsTotal 250. Without it
                    // RecordsTotal equals the number of rows returned.
                    if (inlinecount) json.RecordsTotal = filteredRecordsCount;
                    return json;

                }
            }
            catch (RsaException e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException e)
            {
                int codice = 0;
                if (e.Errors.Count > 0) codice = e.Errors[0].NativeError;
                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Restituisce un elenco di Fir cartacei con la query in join.
        /// </summary>
        /// <param name="top">Numero massimo di record da restituire.</param>
        /// <param name="skip">Record da saltare per paginazione.</param>
        /// <param name="orderby">Colonna e direzione di ordinamento.</param>
        /// <param name="search">Testo da cercare in più campi.</param>
        /// <param name="filter">Filtro SQL aggiuntivo.</param>
        /// <param name="inlinecount">Include il conteggio totale se true.</param>
        /// <param name="joined">Se true, usa la query con join.</param>
        /// <returns>Lista degli oggetti FirCartaceoDb.</returns>
        [HttpGet]
        [Route("api/fir/fir-cartaceo/getjoined")]
        public FacileJson<FirCartaceoDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = true)
        {
            // Same behaviour as GetList, but on this route joined defaults to true; a caller can
            // still pass joined=false in the query string.
            return GetList(top, skip, orderby, search, filter, inlinecount, joined);
        }

        /// <summary>
        /// Cerca e restituisce l'oggetto FirCartaceo in base al numero del Fir.
        /// </summary>
        /// <param name="numero">Numero del Fir da trovare.</param>
        /// <param name="joined">Se true, arricchisce la risposta con dati aggiuntivi.</param>
        /// <returns>Un oggetto FirCartaceoDb, o nessun record se non esiste.</returns>
        [HttpGet]
        [Route("api/fir/fir-cartaceo/get/{numero}")]
        [Route("api/fir/fir-cartaceo/get/{numero}/{joined}")]
        public FacileJson<FirCartaceoDb> Get(int numero, bool joined = false)
        {
            try
            {
                // Ricerca e restituisco l'oggetto se trovato
                FacileJson<FirCartaceoDb> json = new FacileJson<FirCartaceoDb>();
                // No connection is opened in this method: cmd is passed as null by reference,
                // Search receives numero as the key and fills ret, and joined selects the enriched
                // variant.
                FirCartaceoDb ret = new FirCartaceoDb();
                OdbcCommand cmd = null;
                if (FirCartaceoDb.Search(ref cmd, numero, ref ret, joined))
                {
                    // A missing record is not an error here: the response is 200 with Data null
                    // and RecordsTotal 0, unlike Patch, Delete and Print, which answer 404.
                    if (json.Data == null) json.Data = new List<FirCartaceoDb>();
                    json.Data.Add(ret);
                    json.RecordsTotal++;
                }

                return json;
            }
            catch (RsaException e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException e)
            {
                int codice = 0;  
                if (e.Errors.Count > 0) codice = e.Errors[0].NativeError;
                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Versione “joined” di Get, richiama il metodo base con joined = true e restituisce un FacileJson.
        /// </summary>
        /// <param name="numero">Numero del cartaceo (fir_id).</param>
        /// <returns>Un oggetto FirCartaceoDb in join</returns>
        [HttpGet]
        [Route("api/fir/fir-cartaceo/getjoined/{numero}")]
        public FacileJson<FirCartaceoDb> GetJoined(int numero)
        {
            // Delegates to Get with joined forced to true, so the error handling is the one in
            // Get.
            return Get(numero, true);
        }

        /// <summary>
        /// Restituisce un elenco di oggetti FirCartaceo per la sincronizzazione esterna,
        /// eventualmente a partire da una data di ultimo aggiornamento.
        /// </summary>
        /// <param name="limit">Numero massimo di record da estrarre.</param>
        /// <param name="offset">Offset da cui iniziare.</param>
        /// <param name="data">Data minima di ultimo aggiornamento.</param>
        /// <returns>Lista di FirCartaceoDb che rispettano le condizioni.</returns>
        [HttpGet]
        [Route("api/fir/fir-cartaceo/getforsync")]
        [Route("api/fir/fir-cartaceo/getforsync/{limit}")]
        [Route("api/fir/fir-cartaceo/getforsync/{limit}/{offset}")]
        [Route("api/fir/fir-cartaceo/getforsync/{limit}/{offset}/{data}")]
        public FacileJson<FirCartaceoDb> GetForSync(int limit = 0, int offset = 0, DateTime? data = null)
        {
            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();
                    OdbcCommand cmd = new OdbcCommand() { Connection = connection };
                    FacileJson<FirCartaceoDb> json = new FacileJson<FirCartaceoDb>();
                    // With a date the query returns rows whose fir_last_update is at or after it,
                    // ordered by that column, so a client can pass the time of its previous sync
                    // and page through newer changes with limit and offset. Without a date the
                    // whole table is returned in fir_numero order.
                    if (data.HasValue)
                    {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.fircartaceo WHERE fir_last_update >= ? ORDER BY fir_last_update", limit, offset);
                        cmd.Parameters.Clear();
                        // The single positional parameter is bound as DateTime to the one question
                        // mark in the query.
                        cmd.Parameters.Add("data", OdbcType.DateTime).Value = data.Value;
                    }
                    else
                    {
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.fircartaceo ORDER BY fir_numero", limit, offset);
                        cmd.Parameters.Clear();
                    }
                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        FirCartaceoDb rec = new FirCartaceoDb();
                        // Sync always uses the plain select, so the join-only fields are always
                        // excluded when reading.
                        DbUtils.SqlRead(ref reader, ref rec, FirCartaceoDb.GetJoinExcludeFields());

                        if (json.Data == null) json.Data = new List<FirCartaceoDb>();
                        json.Data.Add(rec);
                        // RecordsTotal counts only the rows in this page, never the total number
                        // of rows that match.
                        json.RecordsTotal++;
                    }
                    reader.Close();
                    connection.Close();
                    return json;
                }
            }
            catch (RsaException e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException e)
            {
                int codice = 0;
                if (e.Errors.Count > 0) codice = e.Errors[0].NativeError;
                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Aggiorna o inserisce elementi FirCartaceo in fase di sincronizzazione esterna.
        /// Riconosce operazioni di creazione o aggiornamento e logga errori per singolo elemento.
        /// </summary>
        /// <param name="value">Insieme di elementi da processare.</param>
        /// <returns>Risultato sincronizzazione con log.</returns>
        [HttpPost]
        [Route("api/fir/fir-cartaceo/postfromsync")]
        public FacileJson<TableSync> PostFromSync([FromBody] FacileJson<FirCartaceoDb> value)
        {
            // These checks run before the try, so their 400 responses skip the logging in the
            // catch blocks. RecordsTotal must equal Data.Count: three records declared as two are
            // rejected.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");

            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();
                    OdbcCommand cmd = new OdbcCommand() { Connection = connection };
                    FacileJson<TableSync> json = new FacileJson<TableSync>();
                    // Every incoming item is written on its own; an error is stored in that item's
                    // log entry instead of stopping the loop, so the remaining items are still
                    // processed.
                    foreach (var item in value.Data)
                    {
                        FirCartaceoDb rec = item;
                        TableSync log = new TableSync();
                        // log.codice carries the incoming fir_id so the caller can match each
                        // result to its record; unlike Post, ids are kept as sent and not
                        // renumbered.
                        log.codice = rec.fir_id;
                        try
                        {
                            object message = null;
                            // Writes in DB_BULK_INS mode through the shared command, passing
                            // FirCartaceoDb.Write as the routine SqlWrite runs for the record.
                            DbUtils.SqlWrite(ref cmd, FirCartaceoDb.Write, DbMessage.DB_BULK_INS, ref rec, ref message);
                        }
                        catch (RsaException e)
                        {
                            log.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                        }
                        catch (OdbcException e)
                        {
                            int codice = 0;  
                            if (e.Errors.Count > 0) codice = e.Errors[0].NativeError;
                            log.ex = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, e.Message, e.StackTrace);
                        }
                        catch (Exception e)
                        {
                            log.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                        }
                        finally
                        {
                            // In finally, so an entry is added on success and on failure alike:
                            // the response has one TableSync per input item, in input order, and a
                            // null ex means the item was stored.
                            if (json.Data == null) json.Data = new List<TableSync>();
                            json.Data.Add(log);
                            json.RecordsTotal++;
                        }
                    }
                    connection.Close();
                    return json;
                }
            }
            catch (RsaException e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException e)
            {
                int codice = 0;
                if (e.Errors.Count > 0) codice = e.Errors[0].NativeError;
                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Inserisce un Cartaceo FirCartaceo a partire da un oggetto JSON.
        /// </summary>
        /// <param name="value">oggetto value</param>
        /// <returns>Un oggetto FirCartaceoDb</returns>
        [HttpPost]
        [Route("api/fir/fir-cartaceo/post")]
        public FacileJson<FirCartaceoDb> Post([FromBody] FacileJson<FirCartaceoDb> value)
        {
            // Same body checks as PostFromSync, also run before the try.
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();
                    OdbcCommand cmd = new OdbcCommand() { Connection = connection };
                    FacileJson<FirCartaceoDb> json = new FacileJson<FirCartaceoDb>();

                    int count = 0;
                    // The highest stored fir_id is read once; new ids for the whole batch are then
                    // assigned from it in memory.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(fir_id),0) AS codice FROM admin.fircartaceo ");
                    var reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        count += reader.GetInt32(reader.GetOrdinal("codice"));
                    }
                    reader.Close();

                    foreach (var item in value.Data)
                    {
                        object message = null;

                        FirCartaceoDb rec = item;
                        // Each record is given 1 + count, and count advances after every
                        // successful write: with a maximum of 41, three records get 42, 43 and 44.
                        rec.fir_id = 1 + count;

                        // A record without blocco is rejected with 400 when it is the only one. In
                        // a batch it is skipped without an error, is left out of the response and
                        // uses no id: [A, blank, B] with a maximum of 41 stores A as 42 and B as
                        // 43.
                        if (string.IsNullOrWhiteSpace(rec.fir_blocco))
                        {
                            if (value.Data.Count == 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il blocco non può essere vuoto");
                        }
                        else
                        {
                            // DB_INSERT through the shared command; rec goes by reference, so any
                            // values the write sets are what the response returns.
                            DbUtils.SqlWrite(ref cmd, FirCartaceoDb.Write, DbMessage.DB_INSERT, ref rec, ref message, true);
                            // count takes the id the record holds after the write, so the next
                            // record's id follows it even if the write changed it.
                            count = rec.fir_id;

                            if (json.Data == null) json.Data = new List<FirCartaceoDb>();
                            json.Data.Add(rec);
                            json.RecordsTotal++;
                        }
                    }
                    // The response lists only the inserted records, and RecordsTotal counts them.
                    connection.Close();
                    return json;
                }
            }
            catch (RsaException e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException e)
            {
                int codice = 0;
                if (e.Errors.Count > 0) codice = e.Errors[0].NativeError;
                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Modifica un Cartaceo FirCartaceo a partire da un oggetto JSON.
        /// </summary>
        /// <param name="numero">Numero del Fir</param>
        /// <param name="value">oggetto value</param>
        /// <returns>Un oggetto FirCartaceoDb</returns>
        [HttpPut]
        [Route("api/fir/fir-cartaceo/put/{numero}")]
        public FacileJson<FirCartaceoDb> Put(int numero, [FromBody] FacileJson<FirCartaceoDb> value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            // A put replaces exactly one record, so after the count check the list must hold a
            // single item.
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            try
            {
                FacileJson<FirCartaceoDb> json = new FacileJson<FirCartaceoDb>();
                FirCartaceoDb rec = value.Data[0];
                // The id in the route and the one in the body must agree: put/42 with a body
                // fir_id of 43 is answered with 400.
                if (rec.fir_id != numero) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                // The same non-empty blocco rule as Post also applies when replacing a record.
                if (string.IsNullOrWhiteSpace(rec.fir_blocco)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il blocco non può essere vuoto");

                object message = null;
                // DB_REWRITE through the SqlWrite overload that takes no command, so this method
                // opens no connection of its own.
                DbUtils.SqlWrite(FirCartaceoDb.Write, DbMessage.DB_REWRITE, ref rec, ref message, true);
                if (json.Data == null) json.Data = new List<FirCartaceoDb>();
                // The record returned is the one passed to the write by reference, with any values
                // the write changed.
                json.Data.Add(rec);
                json.RecordsTotal++;
                return json;

            }
            catch (RsaException e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException e)
            {
                int codice = 0;
                if (e.Errors.Count > 0) codice = e.Errors[0].NativeError;
                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Aggiorna solo i campi del Cartaceo FirCartaceo a partire da un oggetto JSON.
        /// </summary>
        /// <param name="numero">Id del Fir da modificare</param>
        /// <param name="value">Campi da aggiornare</param>
        /// <returns>Un oggetto FirCartaceoDb</returns>
        [HttpPatch]
        [Route("api/fir/fir-cartaceo/patch/{numero}")]
        public FacileJson<FirCartaceoDb> Patch(int numero, [FromBody] GenericJson value)
        {
            if (value == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            if (value.Data == null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            if (value.Data.Count != value.RecordsTotal) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            if (value.Data.Count != 1) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non valido");
            try
            {
                FacileJson<FirCartaceoDb> json = new FacileJson<FirCartaceoDb>();
                FirCartaceoDb rec = new FirCartaceoDb();
                OdbcCommand cmd = null;
                // The stored record is loaded first so that fields missing from the body keep
                // their saved values; a missing id answers 404.
                if (!FirCartaceoDb.Search(ref cmd, numero, ref rec)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                // MapField copies the properties of the single dynamic item onto the loaded
                // record, overriding only what the body contains.
                DbUtils.MapField(ref rec, value.Data[0]);

                // Checked after the merge, so the body may omit fir_id; a body that sets a
                // different fir_id is rejected with 400.
                if (rec.fir_id != numero) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Id risorsa non corrisponde all'id dei dati");
                if (string.IsNullOrWhiteSpace(rec.fir_blocco)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il blocco non può essere vuoto");

                object message = null;
                // The whole merged record is rewritten, not only the fields that were sent.
                DbUtils.SqlWrite(FirCartaceoDb.Write, DbMessage.DB_REWRITE, ref rec, ref message, true);
                if (json.Data == null) json.Data = new List<FirCartaceoDb>();
                json.Data.Add(rec);
                json.RecordsTotal++;
                return json;

            }
            catch (RsaException e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException e)
            {
                int codice = 0;
                if (e.Errors.Count > 0) codice = e.Errors[0].NativeError;
                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Cancella un Fir cartaceo
        /// </summary>
        /// <param name="numero">Numero del Fir</param>
        [HttpDelete]
        [Route("api/fir/fir-cartaceo/delete/{numero}")]
        public void Delete(int numero)
        {
            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {

                    connection.Open();
                    OdbcCommand cmd = new OdbcCommand() { Connection = connection };

                    // Ricerca del record
                    FirCartaceoDb rec = new FirCartaceoDb();
                    // The record is loaded through the shared command; a missing id answers 404.
                    if (!FirCartaceoDb.Search(ref cmd, numero, ref rec)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");

                    // Se ho già fatto la richiesta non posso cancellare il record
					if (!string.IsNullOrWhiteSpace(rec.fir_transaction_id)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il fir per cui è stata richiesta la vidimazione non può essere cancellato.");

					object message = null;
                    // DB_DELETE through the same command after the transaction-id check above has
                    // passed.
                    DbUtils.SqlWrite(ref cmd, FirCartaceoDb.Write, DbMessage.DB_DELETE, ref rec, ref message);
                    connection.Close();
                }
            }
            catch (RsaException e)
            {
                // An RsaException whose ErrorCode equals CancelErr is answered with 403 and the
                // same payload; every other RsaException becomes 500.
                if (e.ErrorCode == CancelErr)
                {
                    RsaResponse warning = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.Forbidden, warning);
                }
                else
                {
                    RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                    throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
                }
            }
            catch (OdbcException e)
            {
                int codice = 0;
                if (e.Errors.Count > 0) codice = e.Errors[0].NativeError;
                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Scarica il pdf del Fir vidimato e lo salva nel path di default
        /// </summary>
        /// <param name="blocco">blocco</param>
        /// <param name="codice">Progressivo del Fir nel blocco</param>
        /// <returns>Il pdf del Fir</returns>
        [HttpGet]
        [Route("api/rentri/fir-cartaceo/pdf/{blocco}/{codice}")]
        public async Task<FacileJson<Reports>> Pdf(string blocco, int codice)
        {
            // RentriSetupCheck and the checks below run before the try, so their failures are not
            // mapped by the catch blocks of this method.
            DbUtils.RentriSetupCheck(Request);
            if (string.IsNullOrWhiteSpace(blocco)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            // A progressivo of 0 is treated as missing and rejected before any remote call.
            if (codice == 0) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            try
            {
                // The certificate is loaded from the configured path and password on every call.
                // MachineKeySet places the key in the machine key store rather than the user
                // profile, and EphemeralKeySet keeps the private key in memory only. A wrong path
                // or password throws, and a CryptographicException is logged and rethrown by its
                // own catch.
                var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
                // The JWT algorithm follows the key type: RSA gives RS256, ECC gives ES256, and
                // any other type throws InvalidOperationException, which becomes a generic 500. It
                // must agree with the key chosen for SigningCredentials below.
                var alg = cert.PublicKey.Oid.FriendlyName == "RSA" ? "RS256" : cert.PublicKey.Oid.FriendlyName == "ECC" ? "ES256" : throw new InvalidOperationException("Unsupported key algorithm");

                // The GET address is the base URL followed by blocco and codice exactly as
                // received in the route.
                string api = $"{DbUtils.GetStartupOptions().RentriUrl}/vidimazione-formulari/v1.0/{blocco}/{codice}/pdf";

                // Unico identificativo per la singola richiesta
                var uuid = Guid.NewGuid().ToString();

                // Contenuto della richiesta (vuoto)
                var content = new StringContent("", Encoding.UTF8, "application/json");

                var token_handler = new JsonWebTokenHandler();
                // x5c carries the base64 DER certificate in the JWT header so the receiver can
                // check the signature against it. Audience and Issuer come from the startup
                // options, and jti is the fresh GUID, so each request has its own identifier.
                var token_descriptor = new SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object> { { "jti", uuid } },
                    SigningCredentials = alg == "RS256" ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
                };

                // The auth token is created before signed_headers is added to Claims, so it
                // carries only jti; creating it after the Add would put the digest claim into both
                // tokens.
                string id_auth = token_handler.CreateToken(token_descriptor);

                // Costruisci il digest del content HTTP
                var sha256 = SHA256.Create();
                // The digest is the base64 SHA-256 of the exact body bytes with the "SHA-256="
                // prefix. The body is empty, so the value is the same on every call, but it is
                // still sent and signed.
                var digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(await content.ReadAsByteArrayAsync()));

                // signed_headers binds the digest and the content type that StringContent sets
                // ("application/json; charset=utf-8") into the second token; these values must
                // match the Digest header sent below.
                var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
                token_descriptor.Claims.Add("signed_headers", signed_headers);
                // The second token comes from the same descriptor, with the same jti and audience,
                // now including signed_headers; it is sent as Agid-JWT-Signature.
                string id_signature = token_handler.CreateToken(token_descriptor);

                // Invia la chiamata
                var client = new HttpClient()
                {
                    DefaultRequestHeaders =
                    {
                        { "Authorization", "Bearer " + id_auth  },
                        { "Digest", digest  },
                        { "Agid-JWT-Signature", id_signature },
                        { "Accept", "application/json, application/problem+json"  }
                    }
                };

                // Plain GET: the empty content object only served to compute the digest and is not
                // attached to the request.
                var result = await client.GetAsync(api);

                // A non-success answer becomes an HttpResponseException with the remote status and
                // reason phrase, which the HttpResponseException catch passes on unchanged.
                if (!result.IsSuccessStatusCode) throw CreateHttpResponseException(result.StatusCode, result.ReasonPhrase);

                string returnContent = await result.Content.ReadAsStringAsync();
                var jso = new JsonObject();
                // Load returns false when the body is not valid JSON, which is reported as an
                // RsaException with the conversion code and answered with 500.
                if (!jso.Load(returnContent)) throw new RsaException(ConversioneJsonMsg, ConversioneJsonErr);

                // Salva nel path di default
                string file_path = Assembly.GetExecutingAssembly().Location;
                // Files go next to the executing assembly; when GetDirectoryName returns null the
                // site root from MapPath("/") is used instead.
                file_path = Path.GetDirectoryName(file_path);
                if (file_path != null)
                    file_path += "/Rentri";
                else
                    file_path = HostingEnvironment.MapPath("/") + "/Rentri";
                // CreateDirectory does nothing when the folder exists, so these three calls build
                // Rentri/FirCartacei/<blocco> on demand.
                Directory.CreateDirectory(file_path);
                file_path += "/FirCartacei";
                Directory.CreateDirectory(file_path);
                file_path = file_path + "/" + blocco.Trim();
                Directory.CreateDirectory(file_path);
                // The code is zero-padded to six digits, so 42 becomes 000042.json. Print builds
                // the same name from fir_progressivo, so a Pdf call fills the file Print later
                // reads.
                string file_full_path = file_path + $"/{codice:000000}.json";
                // EmitCompact false writes the stored JSON indented rather than on one line.
                jso.EmitCompact = false;
                jso.WriteFile(file_full_path);


                Reports rep = new Reports();
                // nome_file gives the PDF file name and content its base64 bytes, which are
                // decoded and written into the same blocco folder.
                rep.rep_name = jso.StringOf("nome_file");
                rep.rep_data = jso.StringOf("content");

                // Salva Pdf
                File.WriteAllBytes(file_path + $"/{rep.rep_name}", Convert.FromBase64String(rep.rep_data));

                if (rep.rep_name == null) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Nome File");
                if (rep.rep_data == null) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Contenuto File");

                FacileJson<Reports> json = new FacileJson<Reports>();
                if (json.Data == null) json.Data = new List<Reports>();
                json.Data.Add(rep);
                json.RecordsTotal++;

                return json;
            }
            catch (RsaException e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException e)
            {
                int codiceErrore = 0;
                if (e.Errors.Count > 0) codiceErrore = e.Errors[0].NativeError;
                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codiceErrore, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (CryptographicException e)
            {
                // Errors from loading the certificate or using its key are logged and rethrown as
                // they are, without an RsaResponse wrapper.
                Log.Error($"Generata CryptographicException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (HttpException e)
            {
                // HttpException is logged and rethrown unchanged, keeping its own status.
                Log.Error($"Generata HttpException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
		/// Stampa il fir cartaceo
		/// </summary>
		/// <param name="id">Id del Fir</param>
		/// <param name="force">Se true, stampa comunque la pagina dell'intermodale</param>
		/// <returns>Il pdf compilato del Fir</returns>
		[HttpGet]
        [Route("api/rentri/fir-cartaceo/print/{id}")]
        [Route("api/rentri/fir-cartaceo/print/{id}/{force}")]
        public async Task<FacileJson<Reports>> Print(int id, bool force = false)
        {
            DbUtils.RentriSetupCheck(Request);
            if (id == 0) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();
                    OdbcCommand cmd = new OdbcCommand() { Connection = connection };
                    FirCartaceoDb fir = new FirCartaceoDb();
                    // The joined search is needed because the overlay prints descriptive fields
                    // such as cli_desc, eer_code, opr_code and the transporter names.
                    if (!FirCartaceoDb.Search(ref cmd, id, ref fir, true)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    // Only a validated form can be printed: blocco and progressivo name both the
                    // remote PDF and the stored JSON file.
                    if (string.IsNullOrWhiteSpace(fir.fir_blocco)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Blocco Fir non valido");
                    if (fir.fir_progressivo == 0) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Progressivo Fir non valido");
                    // The database is no longer needed after the lookup, so the connection is
                    // closed before any file or remote work.
                    connection.Close();

                    // Salva nel path di default
                    string file_path = Assembly.GetExecutingAssembly().Location;
                    file_path = Path.GetDirectoryName(file_path);
                    if (file_path != null)
                        file_path += "/Rentri";
                    else
                        file_path = HostingEnvironment.MapPath("/") + "/Rentri";
                    Directory.CreateDirectory(file_path);
                    file_path += "/FirCartacei";
                    Directory.CreateDirectory(file_path);
                    file_path = file_path + "/" + fir.fir_blocco.Trim();
                    Directory.CreateDirectory(file_path);
                    // Same path rule as Pdf: blocco " ABC " with progressivo 7 gives
                    // .../FirCartacei/ABC/000007.json.
                    string file_full_path = file_path + $"/{fir.fir_progressivo:000000}.json";

                    FacileJson<Reports> json = new FacileJson<Reports>();
                    JsonObject jso = new JsonObject();

                    Reports rep = new Reports();
                    // The remote PDF is fetched only when no JSON file exists for this form; later
                    // prints read the stored file, and deleting it forces a new download.
                    if (!File.Exists(file_full_path))
                    {
                        // Same certificate and algorithm rules as in Pdf.
                        var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
                        var alg = cert.PublicKey.Oid.FriendlyName == "RSA" ? "RS256" : cert.PublicKey.Oid.FriendlyName == "ECC" ? "ES256" : throw new InvalidOperationException("Unsupported key algorithm");

                        // blocco goes into the URL as stored, while the folder name below uses the
                        // trimmed value.
                        string api = $"{DbUtils.GetStartupOptions().RentriUrl}/vidimazione-formulari/v1.0/{fir.fir_blocco}/{fir.fir_progressivo}/pdf";

                        // Unico identificativo per la singola richiesta
                        var uuid = Guid.NewGuid().ToString();

                        // Contenuto della richiesta (vuoto)
                        var content = new StringContent("", Encoding.UTF8, "application/json");

                        var token_handler = new JsonWebTokenHandler();
                        var token_descriptor = new SecurityTokenDescriptor
                        {
                            AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
                            Audience = DbUtils.GetStartupOptions().RentriAud,
                            Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                            Claims = new Dictionary<string, object> { { "jti", uuid } },
                            SigningCredentials = alg == "RS256" ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
                        };

                        string id_auth = token_handler.CreateToken(token_descriptor);

                        // Costruisci il digest del content HTTP
                        var sha256 = SHA256.Create();
                        var digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(await content.ReadAsByteArrayAsync()));

                        var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
                        token_descriptor.Claims.Add("signed_headers", signed_headers);
                        string id_signature = token_handler.CreateToken(token_descriptor);

                        // Invia la chiamata
                        var client = new HttpClient()
                        {
                            DefaultRequestHeaders =
                            {
                            { "Authorization", "Bearer " + id_auth  },
                            { "Digest", digest  },
                            { "Agid-JWT-Signature", id_signature },
                            { "Accept", "application/json, application/problem+json"  }
                            }
                        };

                        // GET with the two signed tokens and the digest header, like the request
                        // in Pdf.
                        var result = await client.GetAsync(api);

                        // A remote failure ends the print with the remote status; nothing is
                        // written to disk in that case.
                        if (!result.IsSuccessStatusCode) throw CreateHttpResponseException(result.StatusCode, result.ReasonPhrase);

                        string returnContent = await result.Content.ReadAsStringAsync();
                        if (!jso.Load(returnContent)) throw new RsaException(ConversioneJsonMsg, ConversioneJsonErr);

                        // Salva nel path di default
                        file_path = Assembly.GetExecutingAssembly().Location;
                        // The folder path is rebuilt with the same steps as above, so
                        // file_full_path ends up with the same value.
                        file_path = Path.GetDirectoryName(file_path);
                        if (file_path != null)
                            file_path += "/Rentri";
                        else
                            file_path = HostingEnvironment.MapPath("/") + "/Rentri";
                        Directory.CreateDirectory(file_path);
                        file_path += "/FirCartacei";
                        Directory.CreateDirectory(file_path);
                        file_path = file_path + "/" + fir.fir_blocco.Trim();
                        Directory.CreateDirectory(file_path);
                        file_full_path = file_path + $"/{fir.fir_progressivo:000000}.json";
                        jso.EmitCompact = false;
                        // The downloaded JSON is saved before its fields are read, so later prints
                        // take the stored-file branch.
                        jso.WriteFile(file_full_path);

                        rep.rep_name = jso.StringOf("nome_file");
                        rep.rep_data = jso.StringOf("content");

                        // Salva Pdf
                        File.WriteAllBytes(file_path + $"/{rep.rep_name}", Convert.FromBase64String(rep.rep_data));
                    }
                    else
                    {
                        // Leggi il contenuto dal file
                        if (!jso.LoadFile(file_full_path)) throw new RsaException(ConversioneJsonMsg, ConversioneJsonErr);
                        // In the stored-file branch, name and content come from the saved JSON;
                        // the PDF file on disk is neither read nor rewritten.
                        rep.rep_name = jso.StringOf("nome_file");
                        rep.rep_data = jso.StringOf("content");
                    }

                    // A JSON without nome_file or content ends the print with 404, whether it was
                    // downloaded or read from disk.
                    if (rep.rep_name == null) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Nome File");
                    if (rep.rep_data == null) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Contenuto File non valido");

                    // Apri dal backend per poter apporre gli spazi in base ai dati nel record
                    PdfLoadedDocument doc = new PdfLoadedDocument(Convert.FromBase64String(rep.rep_data));

                    // Courier is monospaced; 12 pt is used for check marks and emission dates, 10
                    // pt for times and operation suffixes, and 7 pt for most text.
                    PdfFont fontLarge = new PdfStandardFont(PdfFontFamily.Courier, 12);
                    PdfFont fontMedium = new PdfStandardFont(PdfFontFamily.Courier, 10);
                    PdfFont fontSmall = new PdfStandardFont(PdfFontFamily.Courier, 7);
                    PdfBrush black = PdfBrushes.Black;
                    // Middle vertical alignment centres single-line values in their boxes; Top is
                    // used for the name and description blocks so wrapped text starts at the box
                    // top.
                    PdfStringFormat halfleft = new PdfStringFormat(PdfTextAlignment.Left, PdfVerticalAlignment.Middle);
                    PdfStringFormat topleft = new PdfStringFormat(PdfTextAlignment.Left, PdfVerticalAlignment.Top);
                    PdfStringFormat halfright = new PdfStringFormat(PdfTextAlignment.Right, PdfVerticalAlignment.Middle);
                    PdfStringFormat halfcenter = new PdfStringFormat(PdfTextAlignment.Center, PdfVerticalAlignment.Middle);

                    // Pagina 1
                    PdfLoadedPage firstPage = doc.Pages[0] as PdfLoadedPage;
                    // The as-cast gives null when the first page is not a PdfLoadedPage, and that
                    // case answers 404.
                    if (firstPage == null) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Pagina 1 non trovata");

                    // Produttore, destinatario e trasportatore presenti
                    bool completo = fir.fir_cli != 0 && fir.fir_dst_cli != 0 && fir.fir_vet != 0;

                    // Non istituito RCS
                    if (fir.fir_no_rcs) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(83), ConvertMmToPoints(22f, false)), halfleft);

                    // Codice RCS
                    if (fir.fir_codice_rcs != 0 && !fir.fir_no_rcs) firstPage.Graphics.DrawString($"{fir.fir_codice_rcs}", fontLarge, black, new RectangleF(ConvertMmToPoints(89), ConvertMmToPoints(15), ConvertMmToPoints(20), ConvertMmToPoints(5)), halfright);

                    // Data spedizione
                    if (completo && fir.fir_data_emissione.HasValue) firstPage.Graphics.DrawString($"{fir.fir_data_emissione.Value.ToString("dd/MM/yyyy")}", fontLarge, black, new RectangleF(ConvertMmToPoints(126), ConvertMmToPoints(11.5f), ConvertMmToPoints(25), ConvertMmToPoints(8)), halfcenter);

                    // Produttore iniziale
                    if (fir.fir_detentore) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(110), ConvertMmToPoints(23.5f, false)));

                    // Produttore
                    if (!string.IsNullOrEmpty(fir.cli_desc)) firstPage.Graphics.DrawString(fir.cli_desc, fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(27f), ConvertMmToPoints(160), ConvertMmToPoints(7f)), topleft);
                    // The producer's site, place and codes are drawn only when present, at x 37 mm
                    // for the left column and 127 mm for the right. RectangleF Ys use the default
                    // x = true, so they carry no vertical correction; only the PointF marks use
                    // the -2 mm Y offset.
                    if (!string.IsNullOrEmpty(fir.fir_unita_locale)) firstPage.Graphics.DrawString(fir.fir_unita_locale, fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(35.5f), ConvertMmToPoints(160), ConvertMmToPoints(3)), halfleft);
                    if (!string.IsNullOrEmpty(fir.fir_luogo_produzione)) firstPage.Graphics.DrawString(fir.fir_luogo_produzione, fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(40.5f), ConvertMmToPoints(160), ConvertMmToPoints(3)), halfleft);
                    if (!string.IsNullOrEmpty(fir.cli_codfis)) firstPage.Graphics.DrawString(fir.cli_codfis, fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(44), ConvertMmToPoints(64), ConvertMmToPoints(5)), halfleft);
                    // The right-hand column at 127 mm holds the albo number and, on the next row,
                    // the tau code.
                    if (!string.IsNullOrEmpty(fir.cli_albo_gest_amb)) firstPage.Graphics.DrawString(fir.cli_albo_gest_amb, fontSmall, black, new RectangleF(ConvertMmToPoints(127), ConvertMmToPoints(44), ConvertMmToPoints(70), ConvertMmToPoints(5)), halfleft);
                    if (!string.IsNullOrEmpty(fir.cli_num_autorizzazione)) firstPage.Graphics.DrawString(fir.cli_num_autorizzazione, fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(49.5f), ConvertMmToPoints(64), ConvertMmToPoints(5)), halfleft);
                    if (!string.IsNullOrEmpty(fir.cli_tau_code)) firstPage.Graphics.DrawString(fir.cli_tau_code, fontSmall, black, new RectangleF(ConvertMmToPoints(127), ConvertMmToPoints(49.5f), ConvertMmToPoints(69), ConvertMmToPoints(5)), halfleft);

                    // Destinazione
                    if (!string.IsNullOrEmpty(fir.dst_desc)) firstPage.Graphics.DrawString(fir.dst_desc, fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(61), ConvertMmToPoints(160), ConvertMmToPoints(8)), topleft);
                    // The destination block mirrors the producer block with the fields of the
                    // receiving party.
                    if (!string.IsNullOrEmpty(fir.fir_dst_unita_locale)) firstPage.Graphics.DrawString(fir.fir_dst_unita_locale, fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(69.5f), ConvertMmToPoints(160), ConvertMmToPoints(3)), halfleft);
                    if (!string.IsNullOrEmpty(fir.dst_codfis)) firstPage.Graphics.DrawString(fir.dst_codfis, fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(73.5f), ConvertMmToPoints(64), ConvertMmToPoints(4)), halfleft);
                    if (!string.IsNullOrEmpty(fir.dst_albo_gest_amb)) firstPage.Graphics.DrawString(fir.dst_albo_gest_amb, fontSmall, black, new RectangleF(ConvertMmToPoints(127), ConvertMmToPoints(73.5f), ConvertMmToPoints(30), ConvertMmToPoints(4)), halfleft);
                    // The first letter of the operation code chooses the column and the rest is
                    // printed: a code "R5" prints "5" in the box at 177 mm, a code "D5" prints "5"
                    // at 190 mm, and a code starting with any other letter prints nothing.
                    if (fir.opr_code.StartsWith("R"))
                    {
                        string suf = fir.opr_code.Substring(1);
                        firstPage.Graphics.DrawString(suf, fontMedium, black, new RectangleF(ConvertMmToPoints(177), ConvertMmToPoints(73), ConvertMmToPoints(8), ConvertMmToPoints(5)), halfleft);
                    }
                    if (fir.opr_code.StartsWith("D"))
                    {
                        string suf = fir.opr_code.Substring(1);
                        firstPage.Graphics.DrawString(suf, fontMedium, black, new RectangleF(ConvertMmToPoints(190), ConvertMmToPoints(73), ConvertMmToPoints(8), ConvertMmToPoints(5)), halfleft);
                    }
                    // Destination authorization and tau code sit on the row at 78 mm, left and
                    // right column.
                    if (!string.IsNullOrEmpty(fir.dst_num_autorizzazione)) firstPage.Graphics.DrawString(fir.dst_num_autorizzazione, fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(78), ConvertMmToPoints(64), ConvertMmToPoints(5)), halfleft);
                    if (!string.IsNullOrEmpty(fir.dst_tau_code)) firstPage.Graphics.DrawString(fir.dst_tau_code, fontSmall, black, new RectangleF(ConvertMmToPoints(127), ConvertMmToPoints(78), ConvertMmToPoints(70), ConvertMmToPoints(5)), halfleft);

                    // Vettore
                    if (!string.IsNullOrEmpty(fir.vet_desc)) firstPage.Graphics.DrawString(fir.vet_desc, fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(91), ConvertMmToPoints(160), ConvertMmToPoints(8)), topleft);
                    // Carrier codes share the row at 99.5 mm; the carrier name above uses a 8 mm
                    // top-aligned box.
                    if (!string.IsNullOrEmpty(fir.vet_codfis)) firstPage.Graphics.DrawString(fir.vet_codfis, fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(99.5f), ConvertMmToPoints(64), ConvertMmToPoints(4)), halfleft);
                    if (!string.IsNullOrEmpty(fir.vet_albo_gest_amb)) firstPage.Graphics.DrawString(fir.vet_albo_gest_amb, fontSmall, black, new RectangleF(ConvertMmToPoints(127), ConvertMmToPoints(99.5f), ConvertMmToPoints(30), ConvertMmToPoints(4)), halfleft);

                    // Intermediario 
                    if (!string.IsNullOrEmpty(fir.com_desc)) firstPage.Graphics.DrawString(fir.com_desc, fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(111), ConvertMmToPoints(160), ConvertMmToPoints(4)), topleft);
                    // The intermediary's codes follow the same two-column layout on the row at
                    // 114.5 mm.
                    if (!string.IsNullOrEmpty(fir.com_codfis)) firstPage.Graphics.DrawString(fir.com_codfis, fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(114.5f), ConvertMmToPoints(64), ConvertMmToPoints(4)), halfleft);
                    if (!string.IsNullOrEmpty(fir.com_albo_gest_amb)) firstPage.Graphics.DrawString(fir.com_albo_gest_amb, fontSmall, black, new RectangleF(ConvertMmToPoints(127), ConvertMmToPoints(114.5f), ConvertMmToPoints(30), ConvertMmToPoints(4)), halfleft);

                    // Caratteristiche del rifiuto 
                    if (!string.IsNullOrEmpty(fir.eer_code)) firstPage.Graphics.DrawString(fir.eer_code, fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(125), ConvertMmToPoints(23), ConvertMmToPoints(5)), halfleft);
                    // eer_name is printed on the description line only for codes ending in "99";
                    // for other codes the line stays empty.
                    if (fir.eer_code.EndsWith("99")) firstPage.Graphics.DrawString(fir.eer_name, fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(131.5f), ConvertMmToPoints(158), ConvertMmToPoints(5)), halfleft);

                    // completo requires producer, destination and carrier ids all non-zero. It
                    // gates the provenance, physical state, hazard list, quantity and document
                    // boxes below, as well as the emission date on pages 1 and 2, so a partly
                    // filled form prints without them.
                    if (completo)
                    {
                        // Provenienza
                        if (string.Compare(fir.prv_code, "U", StringComparison.InvariantCultureIgnoreCase) == 0) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(163.5f), ConvertMmToPoints(128f, false)), halfleft);
                        // Provenance "U" marks the box at 163.5 mm and "S" the box at 191.5 mm,
                        // ignoring case; any other code leaves both empty.
                        if (string.Compare(fir.prv_code, "S", StringComparison.InvariantCultureIgnoreCase) == 0) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(191.5f), ConvertMmToPoints(128f, false)), halfleft);

                        // Stato fisico
                        if (!string.IsNullOrEmpty(fir.stf_code)) firstPage.Graphics.DrawString(fir.stf_code, fontSmall, black, new RectangleF(ConvertMmToPoints(84), ConvertMmToPoints(125), ConvertMmToPoints(8), ConvertMmToPoints(5)), halfleft);

                        // The hazard codes are joined with ", " on one line: a list A, B, C prints
                        // "A, B, C" in a 75 mm box.
                        if (fir.fcp_list != null && fir.fcp_list.Count > 0)
                        {
                            string fcpList = "";
                            for (int i = 0; i < fir.fcp_list.Count; i++)
                            {
                                fcpList += fir.fcp_list[i].cap_code;
                                // Aggiungi la virgola e uno spazio tra gli elementi tranne per l'ultimo
                                if (i < fir.fcp_list.Count - 1)
                                {
                                    fcpList += ", ";
                                }
                            }

                            firstPage.Graphics.DrawString($"{fcpList}", fontSmall, black, new RectangleF(ConvertMmToPoints(121), ConvertMmToPoints(125), ConvertMmToPoints(75), ConvertMmToPoints(5)), halfleft);
                        }

                        // Inside completo the quantity is always printed, also 0 as "0.00". N2
                        // uses the current culture, so 1234.5 may show as "1,234.50" or
                        // "1.234,50".
                        firstPage.Graphics.DrawString($"{fir.fir_quantita:N2}", fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(137), ConvertMmToPoints(31), ConvertMmToPoints(5)), halfright);

                        // The unit marks KG or L without regard to case; any other unit marks
                        // neither box.
                        if (string.Compare(fir.fir_um, "KG", StringComparison.InvariantCultureIgnoreCase) == 0) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(76.5f), ConvertMmToPoints(144.5f, false)), halfleft);
                        if (string.Compare(fir.fir_um, "L", StringComparison.InvariantCultureIgnoreCase) == 0) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(86.3f), ConvertMmToPoints(144.5f, false)), halfleft);
                        if (fir.fir_peso_verificato_in_partenza) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(121f), ConvertMmToPoints(144.5f, false)), halfleft);
                        if (fir.fir_alla_rinfusa) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(191.5f), ConvertMmToPoints(144.5f, false)), halfleft);
                        // The number of packages is printed only when non-zero, right-aligned with
                        // N0 formatting.
                        if (fir.fir_colli != 0) firstPage.Graphics.DrawString($"{fir.fir_colli:N0}", fontSmall, black, new RectangleF(ConvertMmToPoints(161), ConvertMmToPoints(137), ConvertMmToPoints(14), ConvertMmToPoints(5)), halfright);
                        if (fir.fir_analisi) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(48.5f), ConvertMmToPoints(156f, false)), halfleft);
                        if (fir.fir_classificazioni) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(70.0f), ConvertMmToPoints(156f, false)), halfleft);
                        // The document number is right-aligned and the validity date centred on
                        // the row at 149 mm.
                        if (!string.IsNullOrWhiteSpace(fir.fir_num_doc)) firstPage.Graphics.DrawString($"{fir.fir_num_doc}", fontSmall, black, new RectangleF(ConvertMmToPoints(101), ConvertMmToPoints(149), ConvertMmToPoints(23), ConvertMmToPoints(4.5f)), halfright);
                        if (fir.fir_valida_al.HasValue) firstPage.Graphics.DrawString($"{fir.fir_valida_al.Value.ToString("dd/MM/yyyy")}", fontSmall, black, new RectangleF(ConvertMmToPoints(140), ConvertMmToPoints(149), ConvertMmToPoints(24), ConvertMmToPoints(4.5f)), halfcenter);
                        if (fir.fir_trasporto_adr_rid) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(48.5f), ConvertMmToPoints(162.0f, false)), halfleft);
                        if (!string.IsNullOrWhiteSpace(fir.fir_classe_pericolo)) firstPage.Graphics.DrawString($"{fir.fir_classe_pericolo}", fontSmall, black, new RectangleF(ConvertMmToPoints(70), ConvertMmToPoints(154.3f), ConvertMmToPoints(19), ConvertMmToPoints(4.5f)), halfleft);
                        if (!string.IsNullOrWhiteSpace(fir.fir_num_onu)) firstPage.Graphics.DrawString($"{fir.fir_num_onu}", fontSmall, black, new RectangleF(ConvertMmToPoints(103), ConvertMmToPoints(154.3f), ConvertMmToPoints(19), ConvertMmToPoints(4.5f)), halfleft);
                        if (!string.IsNullOrWhiteSpace(fir.fir_note)) firstPage.Graphics.DrawString($"{fir.fir_note}", fontSmall, black, new RectangleF(ConvertMmToPoints(133), ConvertMmToPoints(154.3f), ConvertMmToPoints(63), ConvertMmToPoints(4.5f)), halfleft);
                    }

                    // Plates, route and the micro-collection and intermodal marks sit outside
                    // completo, so they print whenever they hold a value.
                    if (!string.IsNullOrWhiteSpace(fir.fir_targa_automezzo)) firstPage.Graphics.DrawString($"{fir.fir_targa_automezzo}", fontSmall, black, new RectangleF(ConvertMmToPoints(33), ConvertMmToPoints(171.0f), ConvertMmToPoints(20), ConvertMmToPoints(4.5f)), halfleft);
                    if (!string.IsNullOrWhiteSpace(fir.fir_targa_rimorchio)) firstPage.Graphics.DrawString($"{fir.fir_targa_rimorchio}", fontSmall, black, new RectangleF(ConvertMmToPoints(73), ConvertMmToPoints(171.0f), ConvertMmToPoints(20), ConvertMmToPoints(4.5f)), halfleft);
                    if (fir.fir_microraccolta) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(164.5f), ConvertMmToPoints(172.6f, false)), halfleft);
                    // The intermodal mark on page 1 and the choice to keep page 3 below both
                    // depend on this flag.
                    if (fir.fir_intermodale) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(191.5f), ConvertMmToPoints(172.6f, false)), halfleft);
                    if (!string.IsNullOrWhiteSpace(fir.fir_percorso)) firstPage.Graphics.DrawString($"{fir.fir_percorso}", fontSmall, black, new RectangleF(ConvertMmToPoints(120), ConvertMmToPoints(171.0f), ConvertMmToPoints(76), ConvertMmToPoints(4.5f)), halfleft);

                    // Driver name; the start of transport is one DateTime printed as a date box
                    // and a separate time box.
                    if (!string.IsNullOrWhiteSpace(fir.fir_cognome_nome)) firstPage.Graphics.DrawString($"{fir.fir_cognome_nome}", fontSmall, black, new RectangleF(ConvertMmToPoints(20), ConvertMmToPoints(186), ConvertMmToPoints(97), ConvertMmToPoints(4.5f)), halfleft);
                    if (fir.fir_inizio_trasporto.HasValue)
                    {
                        firstPage.Graphics.DrawString($"{fir.fir_inizio_trasporto.Value.ToString("dd/MM/yyyy")}", fontMedium, black, new RectangleF(ConvertMmToPoints(112), ConvertMmToPoints(186), ConvertMmToPoints(35), ConvertMmToPoints(4.5f)), halfcenter);
                        firstPage.Graphics.DrawString($"{fir.fir_inizio_trasporto.Value.ToString("HH:mm")}", fontMedium, black, new RectangleF(ConvertMmToPoints(155), ConvertMmToPoints(186), ConvertMmToPoints(40), ConvertMmToPoints(4.5f)), halfcenter);
                    }

                    // Each stato value 1, 2 or 3 has its own box at 58, 100 or 127 mm; any other
                    // value marks nothing.
                    if (fir.fir_stato == 1) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(58), ConvertMmToPoints(215.5f, false)), halfleft);
                    if (fir.fir_stato == 2) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(100), ConvertMmToPoints(215.5f, false)), halfleft);
                    if (fir.fir_stato == 3) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(127), ConvertMmToPoints(215.5f, false)), halfleft);
                    // string.Compare with ignoreCase true, so "nc", "ir" and "a" mark the same
                    // boxes as their uppercase forms.
                    if (string.Compare(fir.crs_code, "NC", true) == 0) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(161.4f), ConvertMmToPoints(215.5f, false)), halfleft);
                    if (string.Compare(fir.crs_code, "IR", true) == 0) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(173.4f), ConvertMmToPoints(215.5f, false)), halfleft);
                    if (string.Compare(fir.crs_code, "A", true) == 0) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(185.5f), ConvertMmToPoints(215.5f, false)), halfleft);
                    // Accepted and rejected quantities print only when non-zero, both
                    // right-aligned with N2.
                    if (fir.fir_quantita_accettata != 0) firstPage.Graphics.DrawString($"{fir.fir_quantita_accettata:N2}", fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(213), ConvertMmToPoints(24), ConvertMmToPoints(4.5f)), halfright);
                    if (fir.fir_quantita_respinta != 0) firstPage.Graphics.DrawString($"{fir.fir_quantita_respinta:N2}", fontSmall, black, new RectangleF(ConvertMmToPoints(100), ConvertMmToPoints(213), ConvertMmToPoints(25), ConvertMmToPoints(4.5f)), halfright);
                    if (fir.fir_attesa_verifica) firstPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(58.3f), ConvertMmToPoints(225.5f, false)), halfleft);
                    // Arrival date and time use the same split into two boxes as the start of
                    // transport.
                    if (fir.fir_arrivo.HasValue)
                    {
                        firstPage.Graphics.DrawString($"{fir.fir_arrivo.Value.ToString("dd/MM/yyyy")}", fontMedium, black, new RectangleF(ConvertMmToPoints(33), ConvertMmToPoints(225), ConvertMmToPoints(30), ConvertMmToPoints(4.5f)), halfcenter);
                        firstPage.Graphics.DrawString($"{fir.fir_arrivo.Value.ToString("HH:mm")}", fontMedium, black, new RectangleF(ConvertMmToPoints(71), ConvertMmToPoints(225), ConvertMmToPoints(27), ConvertMmToPoints(4.5f)), halfcenter);
                    }
                    // Annotations use a 150 x 24 mm top-aligned box, so long text wraps across
                    // several lines.
                    if (!string.IsNullOrWhiteSpace(fir.fir_annotazioni_0)) firstPage.Graphics.DrawString($"{fir.fir_annotazioni_0}", fontSmall, black, new RectangleF(ConvertMmToPoints(13.5f), ConvertMmToPoints(237), ConvertMmToPoints(150), ConvertMmToPoints(24)), topleft);

                    // Pagina 2
                    PdfLoadedPage secondPage = doc.Pages[1] as PdfLoadedPage;

                    // Data spedizione
                    if (completo && fir.fir_data_emissione.HasValue) secondPage.Graphics.DrawString($"{fir.fir_data_emissione.Value.ToString("dd/MM/yyyy")}", fontLarge, black, new RectangleF(ConvertMmToPoints(123), ConvertMmToPoints(9), ConvertMmToPoints(25), ConvertMmToPoints(8)), halfcenter);

                    // Page 2 has three transporter slots with suffixes _0, _1 and _2; only the
                    // first name box is 9 mm high and top-aligned, the others are single lines.
                    if (!string.IsNullOrWhiteSpace(fir.trp_vet_0_desc)) secondPage.Graphics.DrawString($"{fir.trp_vet_0_desc}", fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(26), ConvertMmToPoints(159), ConvertMmToPoints(9)), topleft);
                    if (!string.IsNullOrWhiteSpace(fir.trp_vet_0_codfis)) secondPage.Graphics.DrawString($"{fir.trp_vet_0_codfis}", fontSmall, black, new RectangleF(ConvertMmToPoints(38f), ConvertMmToPoints(33.5f), ConvertMmToPoints(64), ConvertMmToPoints(4.5f)), halfleft);
                    if (!string.IsNullOrWhiteSpace(fir.trp_vet_0_albo_gest_amb)) secondPage.Graphics.DrawString($"{fir.trp_vet_0_albo_gest_amb}", fontSmall, black, new RectangleF(ConvertMmToPoints(128), ConvertMmToPoints(33.5f), ConvertMmToPoints(64), ConvertMmToPoints(4.5f)), halfleft);
                    if (!string.IsNullOrWhiteSpace(fir.fir_trp_numero_0)) secondPage.Graphics.DrawString($"{fir.fir_trp_numero_0}", fontSmall, black, new RectangleF(ConvertMmToPoints(38), ConvertMmToPoints(39), ConvertMmToPoints(41), ConvertMmToPoints(4.5f)), halfleft);
                    // Residual quantities are printed only when positive.
                    if (fir.fir_trp_quantita_residua_0 > 0) secondPage.Graphics.DrawString($"{fir.fir_trp_quantita_residua_0:N2}", fontSmall, black, new RectangleF(ConvertMmToPoints(102), ConvertMmToPoints(39), ConvertMmToPoints(30), ConvertMmToPoints(4.5f)), halfright);
                    // The causale line sits between the first and second transporter slots.
                    if (!string.IsNullOrWhiteSpace(fir.fir_causale)) secondPage.Graphics.DrawString($"{fir.fir_causale}", fontSmall, black, new RectangleF(ConvertMmToPoints(38), ConvertMmToPoints(45), ConvertMmToPoints(155), ConvertMmToPoints(4.5f)), halfleft);
                    if (!string.IsNullOrWhiteSpace(fir.trp_vet_1_desc)) secondPage.Graphics.DrawString($"{fir.trp_vet_1_desc}", fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(54), ConvertMmToPoints(159), ConvertMmToPoints(4.5f)), halfleft);
                    if (!string.IsNullOrWhiteSpace(fir.trp_vet_1_codfis)) secondPage.Graphics.DrawString($"{fir.trp_vet_1_codfis}", fontSmall, black, new RectangleF(ConvertMmToPoints(38f), ConvertMmToPoints(59.5f), ConvertMmToPoints(64), ConvertMmToPoints(4.5f)), halfleft);
                    if (!string.IsNullOrWhiteSpace(fir.trp_vet_1_albo_gest_amb)) secondPage.Graphics.DrawString($"{fir.trp_vet_1_albo_gest_amb}", fontSmall, black, new RectangleF(ConvertMmToPoints(128), ConvertMmToPoints(59.5f), ConvertMmToPoints(64), ConvertMmToPoints(4.5f)), halfleft);
                    if (!string.IsNullOrWhiteSpace(fir.fir_trp_numero_1)) secondPage.Graphics.DrawString($"{fir.fir_trp_numero_1}", fontSmall, black, new RectangleF(ConvertMmToPoints(38), ConvertMmToPoints(65), ConvertMmToPoints(41), ConvertMmToPoints(4.5f)), halfleft);
                    if (fir.fir_trp_quantita_residua_1 > 0) secondPage.Graphics.DrawString($"{fir.fir_trp_quantita_residua_1:N2}", fontSmall, black, new RectangleF(ConvertMmToPoints(102), ConvertMmToPoints(65), ConvertMmToPoints(30), ConvertMmToPoints(4.5f)), halfright);
                    if (!string.IsNullOrWhiteSpace(fir.trp_vet_2_desc)) secondPage.Graphics.DrawString($"{fir.trp_vet_2_desc}", fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(71), ConvertMmToPoints(159), ConvertMmToPoints(4.5f)), halfleft);
                    if (!string.IsNullOrWhiteSpace(fir.trp_vet_2_codfis)) secondPage.Graphics.DrawString($"{fir.trp_vet_2_codfis}", fontSmall, black, new RectangleF(ConvertMmToPoints(38f), ConvertMmToPoints(76.5f), ConvertMmToPoints(64), ConvertMmToPoints(4.5f)), halfleft);
                    if (!string.IsNullOrWhiteSpace(fir.trp_vet_2_albo_gest_amb)) secondPage.Graphics.DrawString($"{fir.trp_vet_2_albo_gest_amb}", fontSmall, black, new RectangleF(ConvertMmToPoints(128), ConvertMmToPoints(76.5f), ConvertMmToPoints(64), ConvertMmToPoints(4.5f)), halfleft);
                    if (!string.IsNullOrWhiteSpace(fir.fir_trp_numero_2)) secondPage.Graphics.DrawString($"{fir.fir_trp_numero_2}", fontSmall, black, new RectangleF(ConvertMmToPoints(38), ConvertMmToPoints(82), ConvertMmToPoints(41), ConvertMmToPoints(4.5f)), halfleft);
                    if (fir.fir_trp_quantita_residua_2 > 0) secondPage.Graphics.DrawString($"{fir.fir_trp_quantita_residua_2:N2}", fontSmall, black, new RectangleF(ConvertMmToPoints(102), ConvertMmToPoints(82), ConvertMmToPoints(30), ConvertMmToPoints(4.5f)), halfright);
                    // trt_ fields describe a further carrier block laid out like the transporter
                    // slots above.
                    if (!string.IsNullOrWhiteSpace(fir.trt_vet_desc)) secondPage.Graphics.DrawString($"{fir.trt_vet_desc}", fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(97), ConvertMmToPoints(159), ConvertMmToPoints(9)), topleft);
                    if (!string.IsNullOrWhiteSpace(fir.trt_vet_codfis)) secondPage.Graphics.DrawString($"{fir.trt_vet_codfis}", fontSmall, black, new RectangleF(ConvertMmToPoints(38), ConvertMmToPoints(104.5f), ConvertMmToPoints(64), ConvertMmToPoints(4.5f)), halfleft);
                    if (!string.IsNullOrWhiteSpace(fir.trt_vet_albo_gest_amb)) secondPage.Graphics.DrawString($"{fir.trt_vet_albo_gest_amb}", fontSmall, black, new RectangleF(ConvertMmToPoints(128), ConvertMmToPoints(104.5f), ConvertMmToPoints(64), ConvertMmToPoints(4.5f)), halfleft);

                    // Plates, names and stop places on page 2 are uppercased before drawing; page
                    // 1 prints them as stored.
                    if (!string.IsNullOrWhiteSpace(fir.fir_trt_targa_automezzo)) secondPage.Graphics.DrawString($"{fir.fir_trt_targa_automezzo.ToUpper()}", fontSmall, black, new RectangleF(ConvertMmToPoints(15), ConvertMmToPoints(112), ConvertMmToPoints(43), ConvertMmToPoints(4.5f)), halfleft);
                    if (!string.IsNullOrWhiteSpace(fir.fir_trt_targa_rimorchio)) secondPage.Graphics.DrawString($"{fir.fir_trt_targa_rimorchio.ToUpper()}", fontSmall, black, new RectangleF(ConvertMmToPoints(59), ConvertMmToPoints(112), ConvertMmToPoints(42), ConvertMmToPoints(4.5f)), halfleft);
                    // The trailer pick-up mark uses the PointF Y offset like the other check
                    // marks.
                    if (fir.fir_trt_presa_in_carico_rimorchio) secondPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(107.5f), ConvertMmToPoints(120.0f, false)), halfleft);
                    // Date and time of pick-up are printed only when the value is set.
                    if (fir.fir_trt_presa_in_carico.HasValue)
                    {
                        secondPage.Graphics.DrawString($"{fir.fir_trt_presa_in_carico.Value.ToString("dd/MM/yyyy")}", fontMedium, black, new RectangleF(ConvertMmToPoints(152), ConvertMmToPoints(112.3f), ConvertMmToPoints(22), ConvertMmToPoints(4.5f)), halfcenter);
                        secondPage.Graphics.DrawString($"{fir.fir_trt_presa_in_carico.Value.ToString("HH:mm")}", fontMedium, black, new RectangleF(ConvertMmToPoints(175), ConvertMmToPoints(112.3f), ConvertMmToPoints(22), ConvertMmToPoints(4.5f)), halfcenter);
                    }
                    if (!string.IsNullOrWhiteSpace(fir.fir_trt_cognome_nome)) secondPage.Graphics.DrawString($"{fir.fir_trt_cognome_nome.ToUpper()}", fontSmall, black, new RectangleF(ConvertMmToPoints(14), ConvertMmToPoints(120), ConvertMmToPoints(66), ConvertMmToPoints(4.5f)), halfleft);

                    // Three stop rows, 13 mm apart: places at 132, 145 and 158 mm, with suspension
                    // and resumption times 8 mm lower at 140, 153 and 166 mm; each date and time
                    // prints only when set.
                    if (!string.IsNullOrWhiteSpace(fir.fir_luogo_stazionamento_0)) secondPage.Graphics.DrawString($"{fir.fir_luogo_stazionamento_0.ToUpper()}", fontSmall, black, new RectangleF(ConvertMmToPoints(40), ConvertMmToPoints(132), ConvertMmToPoints(155), ConvertMmToPoints(4.5f)), halfleft);
                    if (fir.fir_sospensione_0.HasValue)
                    {
                        secondPage.Graphics.DrawString($"{fir.fir_sospensione_0.Value.ToString("dd/MM/yyyy")}", fontMedium, black, new RectangleF(ConvertMmToPoints(40), ConvertMmToPoints(140), ConvertMmToPoints(31), ConvertMmToPoints(4.5f)), halfcenter);
                        secondPage.Graphics.DrawString($"{fir.fir_sospensione_0.Value.ToString("HH:mm")}", fontMedium, black, new RectangleF(ConvertMmToPoints(71), ConvertMmToPoints(140), ConvertMmToPoints(31), ConvertMmToPoints(4.5f)), halfcenter);
                    }
                    if (fir.fir_ripresa_0.HasValue)
                    {
                        secondPage.Graphics.DrawString($"{fir.fir_ripresa_0.Value.ToString("dd/MM/yyyy")}", fontMedium, black, new RectangleF(ConvertMmToPoints(134), ConvertMmToPoints(140), ConvertMmToPoints(31), ConvertMmToPoints(4.5f)), halfcenter);
                        secondPage.Graphics.DrawString($"{fir.fir_ripresa_0.Value.ToString("HH:mm")}", fontMedium, black, new RectangleF(ConvertMmToPoints(167), ConvertMmToPoints(140), ConvertMmToPoints(31), ConvertMmToPoints(4.5f)), halfcenter);
                    }

                    if (!string.IsNullOrWhiteSpace(fir.fir_luogo_stazionamento_1)) secondPage.Graphics.DrawString($"{fir.fir_luogo_stazionamento_1.ToUpper()}", fontSmall, black, new RectangleF(ConvertMmToPoints(40), ConvertMmToPoints(145), ConvertMmToPoints(155), ConvertMmToPoints(4.5f)), halfleft);
                    if (fir.fir_sospensione_1.HasValue)
                    {
                        secondPage.Graphics.DrawString($"{fir.fir_sospensione_1.Value.ToString("dd/MM/yyyy")}", fontMedium, black, new RectangleF(ConvertMmToPoints(40), ConvertMmToPoints(153), ConvertMmToPoints(31), ConvertMmToPoints(4.5f)), halfcenter);
                        secondPage.Graphics.DrawString($"{fir.fir_sospensione_1.Value.ToString("HH:mm")}", fontMedium, black, new RectangleF(ConvertMmToPoints(71), ConvertMmToPoints(153), ConvertMmToPoints(31), ConvertMmToPoints(4.5f)), halfcenter);
                    }
                    if (fir.fir_ripresa_1.HasValue)
                    {
                        secondPage.Graphics.DrawString($"{fir.fir_ripresa_1.Value.ToString("dd/MM/yyyy")}", fontMedium, black, new RectangleF(ConvertMmToPoints(134), ConvertMmToPoints(153), ConvertMmToPoints(31), ConvertMmToPoints(4.5f)), halfcenter);
                        secondPage.Graphics.DrawString($"{fir.fir_ripresa_1.Value.ToString("HH:mm")}", fontMedium, black, new RectangleF(ConvertMmToPoints(167), ConvertMmToPoints(153), ConvertMmToPoints(31), ConvertMmToPoints(4.5f)), halfcenter);
                    }

                    if (!string.IsNullOrWhiteSpace(fir.fir_luogo_stazionamento_2)) secondPage.Graphics.DrawString($"{fir.fir_luogo_stazionamento_2.ToUpper()}", fontSmall, black, new RectangleF(ConvertMmToPoints(40), ConvertMmToPoints(158), ConvertMmToPoints(155), ConvertMmToPoints(4.5f)), halfleft);
                    if (fir.fir_sospensione_2.HasValue)
                    {
                        secondPage.Graphics.DrawString($"{fir.fir_sospensione_2.Value.ToString("dd/MM/yyyy")}", fontMedium, black, new RectangleF(ConvertMmToPoints(40), ConvertMmToPoints(166), ConvertMmToPoints(31), ConvertMmToPoints(4.5f)), halfcenter);
                        secondPage.Graphics.DrawString($"{fir.fir_sospensione_2.Value.ToString("HH:mm")}", fontMedium, black, new RectangleF(ConvertMmToPoints(71), ConvertMmToPoints(166), ConvertMmToPoints(31), ConvertMmToPoints(4.5f)), halfcenter);
                    }
                    if (fir.fir_ripresa_2.HasValue)
                    {
                        secondPage.Graphics.DrawString($"{fir.fir_ripresa_2.Value.ToString("dd/MM/yyyy")}", fontMedium, black, new RectangleF(ConvertMmToPoints(134), ConvertMmToPoints(166), ConvertMmToPoints(31), ConvertMmToPoints(4.5f)), halfcenter);
                        secondPage.Graphics.DrawString($"{fir.fir_ripresa_2.Value.ToString("HH:mm")}", fontMedium, black, new RectangleF(ConvertMmToPoints(167), ConvertMmToPoints(166), ConvertMmToPoints(31), ConvertMmToPoints(4.5f)), halfcenter);
                    }

                    // Second destination block, laid out like the destination on page 1 with the
                    // _2 fields.
                    if (!string.IsNullOrWhiteSpace(fir.dst_2_desc)) secondPage.Graphics.DrawString($"{fir.dst_2_desc}", fontSmall, black, new RectangleF(ConvertMmToPoints(37), ConvertMmToPoints(180), ConvertMmToPoints(155), ConvertMmToPoints(9)), topleft);
                    if (!string.IsNullOrWhiteSpace(fir.fir_dst_unita_locale_2)) secondPage.Graphics.DrawString($"{fir.fir_dst_unita_locale_2}", fontSmall, black, new RectangleF(ConvertMmToPoints(38), ConvertMmToPoints(186.5f), ConvertMmToPoints(64), ConvertMmToPoints(4.5f)), halfleft);
                    if (!string.IsNullOrWhiteSpace(fir.dst_2_codfis)) secondPage.Graphics.DrawString($"{fir.dst_2_codfis}", fontSmall, black, new RectangleF(ConvertMmToPoints(38), ConvertMmToPoints(192f), ConvertMmToPoints(64), ConvertMmToPoints(4.5f)), halfleft);
                    if (!string.IsNullOrWhiteSpace(fir.dst_2_albo_gest_amb)) secondPage.Graphics.DrawString($"{fir.dst_2_albo_gest_amb}", fontSmall, black, new RectangleF(ConvertMmToPoints(128), ConvertMmToPoints(192f), ConvertMmToPoints(64), ConvertMmToPoints(4.5f)), halfleft);

                    // Same letter rule as on page 1, applied to opr_code_2 with columns at 178.5
                    // and 190 mm.
                    if (fir.opr_code_2.StartsWith("R"))
                    {
                        string suf = fir.opr_code_2.Substring(1);
                        secondPage.Graphics.DrawString(suf, fontMedium, black, new RectangleF(ConvertMmToPoints(178.5f), ConvertMmToPoints(192), ConvertMmToPoints(8), ConvertMmToPoints(5)), halfleft);
                    }
                    if (fir.opr_code_2.StartsWith("D"))
                    {
                        string suf = fir.opr_code_2.Substring(1);
                        secondPage.Graphics.DrawString(suf, fontMedium, black, new RectangleF(ConvertMmToPoints(190), ConvertMmToPoints(192), ConvertMmToPoints(8), ConvertMmToPoints(5)), halfleft);
                    }

                    if (!string.IsNullOrWhiteSpace(fir.dst_2_num_autorizzazione)) secondPage.Graphics.DrawString($"{fir.dst_2_num_autorizzazione}", fontSmall, black, new RectangleF(ConvertMmToPoints(38), ConvertMmToPoints(197), ConvertMmToPoints(64), ConvertMmToPoints(4.5f)), halfleft);
                    if (!string.IsNullOrWhiteSpace(fir.dst_2_tau_code)) secondPage.Graphics.DrawString($"{fir.dst_2_tau_code}", fontSmall, black, new RectangleF(ConvertMmToPoints(128), ConvertMmToPoints(197), ConvertMmToPoints(64), ConvertMmToPoints(4.5f)), halfleft);
                    // The second accepted quantity prints only when positive.
                    if (fir.fir_quantita_accettata_2 > 0) secondPage.Graphics.DrawString($"{fir.fir_quantita_accettata_2:N2}", fontSmall, black, new RectangleF(ConvertMmToPoints(25), ConvertMmToPoints(203), ConvertMmToPoints(33), ConvertMmToPoints(4.5f)), halfright);
                    // Arrival at the second destination uses the split date and time boxes.
                    if (fir.fir_data_arrivo.HasValue)
                    {
                        secondPage.Graphics.DrawString($"{fir.fir_data_arrivo.Value.ToString("dd/MM/yyyy")}", fontMedium, black, new RectangleF(ConvertMmToPoints(78), ConvertMmToPoints(204), ConvertMmToPoints(22), ConvertMmToPoints(4.5f)), halfcenter);
                        secondPage.Graphics.DrawString($"{fir.fir_data_arrivo.Value.ToString("HH:mm")}", fontMedium, black, new RectangleF(ConvertMmToPoints(108), ConvertMmToPoints(204), ConvertMmToPoints(16), ConvertMmToPoints(4.5f)), halfcenter);
                    }
                    // Mark for pending verification at the second destination.
                    if (fir.fir_attesa_verifica_2) secondPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(55.5f), ConvertMmToPoints(217f, false)), halfleft);
                    // The rectangle's Y here is converted with x false, so this reason text is
                    // shifted 2 mm up like the check marks.
                    if (!string.IsNullOrWhiteSpace(fir.fir_motivazione_2)) secondPage.Graphics.DrawString($"{fir.fir_motivazione_2}", fontSmall, black, new RectangleF(ConvertMmToPoints(78), ConvertMmToPoints(211.5f, false), ConvertMmToPoints(118), ConvertMmToPoints(4.5f)), halfleft);

                    // Second annotations box, 150 x 45 mm and top-aligned, with its Y also
                    // converted with the vertical offset.
                    if (!string.IsNullOrWhiteSpace(fir.fir_annotazioni_1)) secondPage.Graphics.DrawString($"{fir.fir_annotazioni_1}", fontSmall, black, new RectangleF(ConvertMmToPoints(13), ConvertMmToPoints(224.5f, false), ConvertMmToPoints(150), ConvertMmToPoints(45)), topleft);

                    // Page 3 is filled only for intermodal forms or when force is set; otherwise
                    // it is removed, so the result keeps the first two pages.
                    if (fir.fir_intermodale || force)
                    {
                        // Pagina 3
                        PdfLoadedPage trdPage = doc.Pages[2] as PdfLoadedPage;

                        // Data spedizione
                        if (fir.fir_data_emissione.HasValue) trdPage.Graphics.DrawString($"{fir.fir_data_emissione.Value.ToString("dd/MM/yyyy")}", fontLarge, black, new RectangleF(ConvertMmToPoints(121), ConvertMmToPoints(11, false), ConvertMmToPoints(28), ConvertMmToPoints(8)), halfcenter);
                        // The page counter on page 3 is always printed as "1/1".
                        trdPage.Graphics.DrawString("1/1", fontLarge, black, new RectangleF(ConvertMmToPoints(154), ConvertMmToPoints(20, false), ConvertMmToPoints(45), ConvertMmToPoints(8)), halfcenter);

                        // Each intermodal leg fills a block 47.4 mm lower than the previous one:
                        // for index 2 the offset is 94.8 mm, so the first row sits at 35 + 94.8 =
                        // 129.8 mm, minus the 2 mm Y offset 127.8 mm, about 362.3 pt.
                        if (fir.fal_list != null && fir.fal_list.Count > 0)
                        {
                            float verticalOffset = 0;
                            for (int index = 0; index < fir.fal_list.Count; index++)
                            {
                                // Only the first four legs (index 0 to 3) are printed; any further
                                // legs are ignored.
                                if (index > 3) break;
                                verticalOffset = 47.4f * index;
                                var fal = fir.fal_list[index];

                                // fal_tipo 1 to 5 marks one of five boxes on the block's first
                                // row; other values mark none.
                                if (fal.fal_tipo == 1) trdPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(39.0f), ConvertMmToPoints(35 + verticalOffset, false)), halfleft);
                                if (fal.fal_tipo == 2) trdPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(73.0f), ConvertMmToPoints(35 + verticalOffset, false)), halfleft);
                                if (fal.fal_tipo == 3) trdPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(114.0f), ConvertMmToPoints(35 + verticalOffset, false)), halfleft);
                                if (fal.fal_tipo == 4) trdPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(155.2f), ConvertMmToPoints(35 + verticalOffset, false)), halfleft);
                                if (fal.fal_tipo == 5) trdPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(188.5f), ConvertMmToPoints(35 + verticalOffset, false)), halfleft);
                                // All Ys in the leg block are converted with x false, so every
                                // text box here is also shifted by the -2 mm offset.
                                if (!string.IsNullOrWhiteSpace(fal.cli_desc)) trdPage.Graphics.DrawString($"{fal.cli_desc}", fontSmall, black, new RectangleF(ConvertMmToPoints(36), ConvertMmToPoints(35 + verticalOffset, false), ConvertMmToPoints(155), ConvertMmToPoints(4.5f)), halfleft);
                                if (!string.IsNullOrWhiteSpace(fal.cli_codfis)) trdPage.Graphics.DrawString($"{fal.cli_codfis}", fontSmall, black, new RectangleF(ConvertMmToPoints(35), ConvertMmToPoints(40 + verticalOffset, false), ConvertMmToPoints(65), ConvertMmToPoints(4.5f)), halfleft);
                                if (!string.IsNullOrWhiteSpace(fal.cli_albo_gest_amb)) trdPage.Graphics.DrawString($"{fal.cli_albo_gest_amb}", fontSmall, black, new RectangleF(ConvertMmToPoints(126), ConvertMmToPoints(40 + verticalOffset, false), ConvertMmToPoints(65), ConvertMmToPoints(4.5f)), halfleft);
                                if (!string.IsNullOrWhiteSpace(fal.fal_tratta)) trdPage.Graphics.DrawString($"{fal.fal_tratta}", fontSmall, black, new RectangleF(ConvertMmToPoints(35), ConvertMmToPoints(46 + verticalOffset, false), ConvertMmToPoints(155), ConvertMmToPoints(4.5f)), halfleft);
                                if (!string.IsNullOrWhiteSpace(fal.fal_identificativo)) trdPage.Graphics.DrawString($"{fal.fal_identificativo}", fontSmall, black, new RectangleF(ConvertMmToPoints(35), ConvertMmToPoints(52 + verticalOffset, false), ConvertMmToPoints(60), ConvertMmToPoints(4.5f)), halfleft);
                                if (fal.fal_merci_pericolose) trdPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(101.0f), ConvertMmToPoints(57 + verticalOffset, false)), halfleft);
                                if (!string.IsNullOrWhiteSpace(fal.fal_targa_automezzo)) trdPage.Graphics.DrawString($"{fal.fal_targa_automezzo}", fontSmall, black, new RectangleF(ConvertMmToPoints(15), ConvertMmToPoints(61 + verticalOffset, false), ConvertMmToPoints(41), ConvertMmToPoints(4.5f)), halfleft);
                                if (!string.IsNullOrWhiteSpace(fal.fal_targa_rimorchio)) trdPage.Graphics.DrawString($"{fal.fal_targa_rimorchio}", fontSmall, black, new RectangleF(ConvertMmToPoints(55), ConvertMmToPoints(60.5f + verticalOffset, false), ConvertMmToPoints(41), ConvertMmToPoints(4.5f)), halfleft);
                                if (fal.fal_presa_in_carico) trdPage.Graphics.DrawString("X", fontLarge, black, new PointF(ConvertMmToPoints(101.0f), ConvertMmToPoints(67 + verticalOffset, false)), halfleft);
                                if (!string.IsNullOrWhiteSpace(fal.fal_cognome_nome)) trdPage.Graphics.DrawString($"{fal.fal_cognome_nome}", fontSmall, black, new RectangleF(ConvertMmToPoints(130), ConvertMmToPoints(61 + verticalOffset, false), ConvertMmToPoints(82), ConvertMmToPoints(4.5f)), halfleft);
                                // Date and time of each leg print only when set, in two centred
                                // boxes.
                                if (fal.fal_data.HasValue)
                                {
                                    trdPage.Graphics.DrawString($"{fal.fal_data.Value.ToString("dd/MM/yyyy")}", fontMedium, black, new RectangleF(ConvertMmToPoints(24), ConvertMmToPoints(69 + verticalOffset, false), ConvertMmToPoints(30), ConvertMmToPoints(4.5f)), halfcenter);
                                    trdPage.Graphics.DrawString($"{fal.fal_data.Value.ToString("HH:mm")}", fontMedium, black, new RectangleF(ConvertMmToPoints(64), ConvertMmToPoints(69 + verticalOffset, false), ConvertMmToPoints(30), ConvertMmToPoints(4.5f)), halfcenter);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Index 2 is the third page; removing it drops the intermodal page from
                        // the returned PDF.
                        doc.Pages.RemoveAt(2);
                    }

                    // Imposta le opzioni di compressione
                    doc.CompressionOptions = new PdfCompressionOptions
                    {
                        // Comprimi le immagini
                        CompressImages = true,
                        // Imposta la qualità delle immagini compresse (1-100). 
                        // Valori più bassi riducono le dimensioni ma comportano una qualità inferiore.
                        ImageQuality = 50,
                        // Ottimizza i font inclusi nel PDF
                        OptimizeFont = true,
                        // Ottimizza il contenuto delle pagine per ridurre la dimensione del file
                        OptimizePageContents = true,
                        // Rimuove metadati non necessari
                        RemoveMetadata = true
                    };

                    // The filled document is saved to memory and closed; rep_data is then replaced
                    // with the base64 of this filled PDF, while rep_name keeps the name from the
                    // remote JSON.
                    MemoryStream ms = new MemoryStream();
                    doc.Save(ms);
                    doc.Close(true);

                    rep.rep_data = Convert.ToBase64String(ms.ToArray());

                    if (json.Data == null) json.Data = new List<Reports>();
                    json.Data.Add(rep);
                    json.RecordsTotal++;
                    return json;
                }
            }
            catch (RsaException e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException e)
            {
                int codice = 0;
                if (e.Errors.Count > 0) codice = e.Errors[0].NativeError;
                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codice, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (CryptographicException e)
            {
                Log.Error($"Generata CryptographicException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (HttpException e)
            {
                Log.Error($"Generata HttpException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Vidimazione del Fir
        /// </summary>
        /// <param name="codice">Id del Fir</param>
        /// <returns>Il Fir aggiornato con l'esito della vidimazione</returns>
        [HttpPut]
        [Route("api/rentri/fir-cartaceo/vidimazione/{codice}")]
        public async Task<FacileJson<FirCartaceoDb>> Vidimazione(int codice)
        {
            // Setup and input checks run before the try, as in the other remote endpoints.
            DbUtils.RentriSetupCheck(Request);
            if (codice == 0) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();
                    OdbcCommand cmd = new OdbcCommand() { Connection = connection };
                    FirCartaceoDb fir = new FirCartaceoDb();
                    // The plain search is enough here, since only the form's own fields are
                    // checked and updated.
                    if (!FirCartaceoDb.Search(ref cmd, codice, ref fir)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    // A validation needs a blocco and a form not yet validated: a non-zero
                    // progressivo, a checksum or a validation date each answers 400.
                    if (string.IsNullOrWhiteSpace(fir.fir_blocco)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Transazione non presente");
					if (fir.fir_progressivo != 0) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Fir già vidimato");
                    if (!string.IsNullOrWhiteSpace(fir.fir_checksum)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Fir già vidimato");
                    if (fir.fir_data_vidimazione.HasValue) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Fir già vidimato");

                    // Card
                    var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
                    // Same certificate and algorithm rules as in Pdf.
                    var alg = cert.PublicKey.Oid.FriendlyName == "RSA" ? "RS256" : cert.PublicKey.Oid.FriendlyName == "ECC" ? "ES256" : throw new InvalidOperationException("Unsupported key algorithm");

                    // Effettua fino a due tentativi
                    int max_retry = string.IsNullOrWhiteSpace(fir.fir_transaction_id) ? 2 : 1;
                    // A new request runs two passes, a POST that returns the transaction id and
                    // then a GET of its result; when a transaction id is already stored only the
                    // GET pass runs. Each pass builds fresh tokens with a new jti.
                    for (int index = 0; index < max_retry; index++)
                    {
                        // api
                        string api;
                        // The address is chosen on every pass because fir_transaction_id changes:
                        // once pass 0 stores it, pass 1 asks /{transaction}/result.
                        if (string.IsNullOrWhiteSpace(fir.fir_transaction_id))
                            api = $"{DbUtils.GetStartupOptions().RentriUrl}/vidimazione-formulari/v1.0/{fir.fir_blocco.Trim()}";
                        else
                            api = $"{DbUtils.GetStartupOptions().RentriUrl}/vidimazione-formulari/v1.0/{fir.fir_transaction_id.Trim()}/result";

                        // Unico identificativo per la singola richiesta
                        var uuid = Guid.NewGuid().ToString();

                        // Contenuto della richiesta (vuoto)
                        var content = new StringContent("", Encoding.UTF8, "application/json");

                        // Costruisci i parametri del token per l'autenticazione
                        var token_handler = new JsonWebTokenHandler();
                        // Same token layout as in Pdf: x5c certificate header, configured audience
                        // and issuer, and a jti per request.
                        var token_descriptor = new SecurityTokenDescriptor
                        {
                            AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
                            Audience = DbUtils.GetStartupOptions().RentriAud,
                            Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                            Claims = new Dictionary<string, object> { { "jti", uuid } },
                            SigningCredentials = alg == "RS256" ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
                        };

                        // The auth token is created before signed_headers is added, so it carries
                        // only jti.
                        string id_auth = token_handler.CreateToken(token_descriptor);

                        // Costruisci il digest del content HTTP
                        var sha256 = SHA256.Create();
                        // Digest of the empty body, also sent in the POST of pass 0.
                        var digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(await content.ReadAsByteArrayAsync()));

                        // Costruisci Agid-JWT-Signature
                        var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
                        token_descriptor.Claims.Add("signed_headers", signed_headers);
                        // The signature token from the same descriptor, now including the digest
                        // and the content type.
                        string agid_jws = token_handler.CreateToken(token_descriptor);

                        // Invia la chiamata
                        var client = new HttpClient();
                        // Headers are added one by one here; the result is the same header set as
                        // the initializer used by the other methods.
                        client.DefaultRequestHeaders.Add("Authorization", $"Bearer {id_auth}");
                        client.DefaultRequestHeaders.Add("Digest", digest);
                        client.DefaultRequestHeaders.Add("Agid-JWT-Signature", agid_jws);
                        client.DefaultRequestHeaders.Add("Accept", "application/json, application/problem+json");

                        if (!string.IsNullOrWhiteSpace(fir.fir_transaction_id))
                        {
                            // Result request for a transaction that already exists.
                            var result = await client.GetAsync(api);

                            // Se non c'è esito e se è il secondo tentativo,
                            // metti in stallo la vidimazione con la successiva operazione di cron
                            if (!result.IsSuccessStatusCode)
                            {
                                // A failure on pass 1 ends the loop quietly: the record keeps the
                                // transaction id saved in pass 0, has no progressivo, and is
                                // returned with 200. A failure on pass 0, which happens only when
                                // the id was already stored, answers with the remote status.
                                if (index == 1) break;
                                throw CreateHttpResponseException(result.StatusCode, result.ReasonPhrase);
                            }

                            string returnContent = await result.Content.ReadAsStringAsync();
                            JsonObject jon = new JsonObject();
                            // An unreadable result body is reported as an RsaException and
                            // answered with 500.
                            if (!jon.Load(returnContent)) throw new RsaException(ConversioneJsonMsg, ConversioneJsonErr);
                            jon.EmitCompact = false;

                            var esito = jon.ObjectOf("esito");
                            // A body without an esito object answers 500 with the whole returned
                            // JSON as its message.
                            if (esito == null) throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jon.Emit());

                            // Number and blocco are overwritten only when the result contains
                            // them; progressivo and check_sum are always taken from esito.
                            if (esito.StringOf("numero_fir") != null) fir.fir_numero = esito.StringOf("numero_fir");
                            if (esito.StringOf("codice_blocco") != null) fir.fir_blocco = esito.StringOf("codice_blocco");
                            fir.fir_progressivo = esito.IntOf("progressivo");
                            fir.fir_checksum = esito.StringOf("check_sum");
                            if (esito.StringOf("data_richiesta") != null)
                            {
                                // data_richiesta is parsed into a CkDateTime and converted with
                                // bLocal false, which gives the time as UTC.
                                var data_richiesta = new CkDateTime();
                                esito.DateOf("data_richiesta", data_richiesta);
                                fir.fir_data_vidimazione = data_richiesta.GetAsDateTime(false);
                            }
                        }
                        else
                        {
                            // POST to /{blocco} with the empty content whose digest was signed.
                            var result = await client.PostAsync(api, content);

                            if (!result.IsSuccessStatusCode)
                            {
                                // A failed POST answers with the remote status, and no transaction
                                // id is stored.
                                throw CreateHttpResponseException(result.StatusCode, result.ReasonPhrase);
                            }

                            string returnContent = await result.Content.ReadAsStringAsync();
                            JsonObject jon = new JsonObject();
                            if (!jon.Load(returnContent)) throw new RsaException(ConversioneJsonMsg, ConversioneJsonErr);
                            jon.EmitCompact = false;

                            // The transaction id is trimmed; when it is missing the empty value
                            // answers 500 with the full returned JSON.
                            fir.fir_transaction_id = jon.StringOf("transazione_id") != null ? jon.StringOf("transazione_id").Trim() : "";
                            if (string.IsNullOrWhiteSpace(fir.fir_transaction_id))
                                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, jon.Emit());
                        }

                        // Rescrivi
                        object message = null;
                        // The record is rewritten after each successful pass, so the transaction
                        // id is stored before the result is asked; if pass 1 fails, a later call
                        // resumes with the GET.
                        FirCartaceoDb.Write(ref cmd, DbMessage.DB_REWRITE, ref fir, ref message, true);
                    }

                    // The response holds the record as it stands after the last pass that ran.
                    FacileJson<FirCartaceoDb> json = new FacileJson<FirCartaceoDb>();
                    if (json.Data == null) json.Data = new List<FirCartaceoDb>();
                    json.Data.Add(fir);
                    json.RecordsTotal++;
                    return json;
                }
            }
            catch (RsaException e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException e)
            {
                int codiceErrore = 0;
                if (e.Errors.Count > 0) codiceErrore = e.Errors[0].NativeError;
                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codiceErrore, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (CryptographicException e)
            {
                Log.Error($"Generata CryptographicException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (HttpException e)
            {
                Log.Error($"Generata HttpException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Annulla il Fir vidimato
        /// </summary>
        /// <param name="codice">Id del Fir</param>
        /// <returns>Il Fir annullato</returns>
        [HttpPut]
        [Route("api/rentri/fir-cartaceo/annulla/{codice}")]
        public async Task<FacileJson<FirCartaceoDb>> Annulla(int codice)
        {
            DbUtils.RentriSetupCheck(Request);
            if (codice == 0) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();

                    OdbcCommand cmd = new OdbcCommand() { Connection = connection };
                    FirCartaceoDb fir = new FirCartaceoDb();
                    // Cancellation needs a validated form (blocco, transaction id, progressivo and
                    // checksum) that is not yet cancelled by flag or by date.
                    if (!FirCartaceoDb.Search(ref cmd, codice, ref fir)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    if (string.IsNullOrWhiteSpace(fir.fir_blocco)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice Bllocco non presente");
                    if (string.IsNullOrWhiteSpace(fir.fir_transaction_id)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Vidimazione non ancora richiesta");
                    if (fir.fir_progressivo == 0) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Fir non ancora vidimato");
                    if (string.IsNullOrWhiteSpace(fir.fir_checksum)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Fir non ancora vidimato");
                    if (fir.fir_annullato || fir.fir_data_annullamento != null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Fir già annullato");

                    // Card
                    var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
                    // Same certificate and algorithm rules as in Pdf.
                    var alg = cert.PublicKey.Oid.FriendlyName == "RSA" ? "RS256" : cert.PublicKey.Oid.FriendlyName == "ECC" ? "ES256" : throw new InvalidOperationException("Unsupported key algorithm");

                    // The PUT address names the form by blocco and progressivo.
                    string api = $"{DbUtils.GetStartupOptions().RentriUrl}/vidimazione-formulari/v1.0/{fir.fir_blocco.Trim()}/{fir.fir_progressivo}/annulla";

                    // Unico identificativo per la singola richiesta
                    var uuid = Guid.NewGuid().ToString();

                    // Contenuto della richiesta (vuoto)
                    var content = new StringContent("", Encoding.UTF8, "application/json");

                    // Costruisci i parametri del token per l'autenticazione
                    var token_handler = new JsonWebTokenHandler();
                    var token_descriptor = new SecurityTokenDescriptor
                    {
                        AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
                        Audience = DbUtils.GetStartupOptions().RentriAud,
                        Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                        Claims = new Dictionary<string, object> { { "jti", uuid } },
                        SigningCredentials = alg == "RS256" ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
                    };

                    string id_auth = token_handler.CreateToken(token_descriptor);

                    // Costruisci il digest del content HTTP
                    var sha256 = SHA256.Create();
                    var digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(await content.ReadAsByteArrayAsync()));

                    // Costruisci Agid-JWT-Signature
                    var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
                    token_descriptor.Claims.Add("signed_headers", signed_headers);
                    string agid_jws = token_handler.CreateToken(token_descriptor);

                    // Invia la chiamata
                    var client = new HttpClient()
                    {
                        DefaultRequestHeaders =
                        {
                            { "Authorization", "Bearer " + id_auth  },
                            { "Digest", digest  },
                            { "Agid-JWT-Signature", agid_jws },
                            { "Accept", "application/json, application/problem+json"  }
                        }
                    };

                    // PUT with the empty content whose digest was signed.
                    var result = await client.PutAsync(api, content);

                    // On a remote failure the local record is left unchanged.
                    if (!result.IsSuccessStatusCode) throw CreateHttpResponseException(result.StatusCode, result.ReasonPhrase);

                    // The local cancellation flag and date are set only after the remote call
                    // succeeded; DateTime.Now is the server's local time.
                    fir.fir_annullato = true;
                    fir.fir_data_annullamento = DateTime.Now;

                    object message = null;
                    // DB_REWRITE of the whole record through the shared command.
                    FirCartaceoDb.Write(ref cmd, DbMessage.DB_REWRITE, ref fir, ref message, true);

                    FacileJson<FirCartaceoDb> json = new FacileJson<FirCartaceoDb>();
                    if (json.Data == null) json.Data = new List<FirCartaceoDb>();
                    json.Data.Add(fir);
                    json.RecordsTotal++;
                    return json;
                }
            }
            catch (RsaException e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException e)
            {
                int codiceErrore = 0;  
                if (e.Errors.Count > 0) codiceErrore = e.Errors[0].NativeError;
                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codiceErrore, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (CryptographicException e)
            {
                Log.Error($"Generata CryptographicException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (HttpException e)
            {
                Log.Error($"Generata HttpException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Verifica un Fir vidimato
        /// </summary>
        /// <param name="codice">codice</param>
        /// <returns>I dati del Fir verificato</returns>
        [HttpGet]
        [Route("api/rentri/fir-cartaceo/verifica/{codice}")]
        public async Task<GenericJson> Verifica(string codice)
        {
            // The setup check and the empty-code check run before the try.
            DbUtils.RentriSetupCheck(Request);
            if (string.IsNullOrWhiteSpace(codice)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            try
            {
                // Card
                var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
                var alg = cert.PublicKey.Oid.FriendlyName == "RSA" ? "RS256" : cert.PublicKey.Oid.FriendlyName == "ECC" ? "ES256" : throw new InvalidOperationException("Unsupported key algorithm");

                // The code is trimmed and uppercased before being placed in the path; no database
                // lookup is made, so any code can be checked.
                string api = $"{DbUtils.GetStartupOptions().RentriUrl}/vidimazione-formulari/v1.0/verifica/{codice.Trim().ToUpper()}";

                // Unico identificativo per la singola richiesta
                var uuid = Guid.NewGuid().ToString();

                // Contenuto della richiesta (vuoto)
                var content = new StringContent("", Encoding.UTF8, "application/json");

                // Costruisci i parametri del token per l'autenticazione
                var token_handler = new JsonWebTokenHandler();
                var token_descriptor = new SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object> { { "jti", uuid } },
                    SigningCredentials = alg == "RS256" ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
                };

                string id_auth = token_handler.CreateToken(token_descriptor);

                // Costruisci il digest del content HTTP
                var sha256 = SHA256.Create();
                var digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(await content.ReadAsByteArrayAsync()));

                // Costruisci Agid-JWT-Signature
                var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
                token_descriptor.Claims.Add("signed_headers", signed_headers);
                string agid_jws = token_handler.CreateToken(token_descriptor);

                // Invia la chiamata
                var client = new HttpClient()
                {
                    DefaultRequestHeaders =
                    {
                        { "Authorization", "Bearer " + id_auth  },
                        { "Digest", digest  },
                        { "Agid-JWT-Signature", agid_jws },
                        { "Accept", "application/json, application/problem+json"  }
                    }
                };

                var result = await client.GetAsync(api);

                if (!result.IsSuccessStatusCode)
                {
                    // A remote 400 keeps status 400 but reports "Fir non trovato!"; any other
                    // failure keeps the remote reason phrase.
                    throw CreateHttpResponseException(result.StatusCode, result.StatusCode == HttpStatusCode.BadRequest ? "Fir non trovato!" : result.ReasonPhrase);
                }

                string returnContent = await result.Content.ReadAsStringAsync();
                JsonObject jon = new JsonObject();
                if (!jon.Load(returnContent)) throw new RsaException(ConversioneJsonMsg, ConversioneJsonErr);
                jon.EmitCompact = true;

                GenericJson json = new GenericJson();
                // Only a fixed set of fields is copied into the dynamic object, under the same
                // names as the remote JSON keys.
                dynamic obj = new ExpandoObject();
                obj.progressivo = jon.IntOf("progressivo");
                obj.numero_fir = jon.StringOf("numero_fir");
                obj.qr_code_bytes = jon.StringOf("qr_code_bytes");
                obj.check_sum = jon.StringOf("check_sum");
                obj.data_richiesta = jon.StringOf("data_richiesta");
                obj.denominazione_soggetto = jon.StringOf("denominazione_soggetto");
                obj.codice_fiscale_soggetto = jon.StringOf("codice_fiscale_soggetto");
                // num_iscr_sito defaults to "" when the key is absent; the other string fields are
                // taken as StringOf returns them.
                obj.num_iscr_sito = jon.HasMember("num_iscr_sito") ? jon.StringOf("num_iscr_sito") : "";
                obj.codice_blocco = jon.StringOf("codice_blocco");
                obj.cciaa_nome = jon.StringOf("cciaa_nome");
                // is_annullato is read as a boolean with BoolOf.
                obj.is_annullato = jon.BoolOf("is_annullato");
                obj.data_annullamento = jon.StringOf("data_annullamento");
                if (json.Data == null) json.Data = new List<ExpandoObject>();
                json.Data.Add(obj);
                // A successful check always returns exactly one item.
                json.RecordsTotal++;
                return json;
            }
            catch (RsaException e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException e)
            {
                int codiceErrore = 0;  
                if (e.Errors.Count > 0) codiceErrore = e.Errors[0].NativeError;
                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codiceErrore, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (CryptographicException e)
            {
                Log.Error($"Generata CryptographicException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (HttpException e)
            {
                Log.Error($"Generata HttpException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Carica il fir sul registro
        /// </summary>
        /// <param name="codice">codice</param>
        /// <returns>Il Fir aggiornato</returns>
        [HttpPut]
        [Route("api/rentri/fir-cartaceo/carica/{codice}")]
        public async Task<FacileJson<FirCartaceoDb>> Carica(int codice)
        {
            DbUtils.RentriSetupCheck(Request);
            if (codice == 0) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();

                    OdbcCommand cmd = new OdbcCommand() { Connection = connection };
                    FirCartaceoDb fir = new FirCartaceoDb();
                    // Upload requires a validated form that has not been cancelled.
                    if (!FirCartaceoDb.Search(ref cmd, codice, ref fir)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    if (string.IsNullOrWhiteSpace(fir.fir_blocco)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice Bllocco non presente");
                    if (string.IsNullOrWhiteSpace(fir.fir_transaction_id)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Vidimazione non ancora richiesta");
                    if (fir.fir_progressivo == 0) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Fir non ancora vidimato");
                    if (string.IsNullOrWhiteSpace(fir.fir_checksum)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Fir non ancora vidimato");
                    if (fir.fir_annullato || fir.fir_data_annullamento != null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Fir annullato");

                    // Preleva il pdf del fir cartaceo
                    // Salva nel path di default
                    string file_path = Assembly.GetExecutingAssembly().Location;
                    // Incoming files go to Uploads/FirCartaceiCaricati next to the executing
                    // assembly, or under the site root when no assembly folder is found.
                    file_path = Path.GetDirectoryName(file_path);
                    if (file_path != null)
                        file_path += "/Uploads";
                    else
                        file_path = HostingEnvironment.MapPath("/") + "/Uploads";

                    Directory.CreateDirectory(file_path);
                    file_path += "/FirCartaceiCaricati";
                    Directory.CreateDirectory(file_path);

                    // MultipartFormDataStreamProvider writes each file part of the request body
                    // into that folder under generated names; ReadAsMultipartAsync must finish
                    // before FileData lists the saved parts.
                    var provider = new MultipartFormDataStreamProvider(file_path);
                    await Request.Content.ReadAsMultipartAsync(provider);
                    string postedFile = "";

                    // access files  
                    foreach (MultipartFileData file in provider.FileData)
                    {
                        postedFile = file.Headers.ContentDisposition.FileName;
                        if (postedFile[0] == '"')
                            postedFile = postedFile.Substring(1, postedFile.Length - 1);
                        if (postedFile[postedFile.Length - 1] == '"')
                            postedFile = postedFile.Substring(0, postedFile.Length - 1);
                        postedFile = postedFile.Replace('\uF022', '_');
                    }

                    // Card
                    var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
                    // Same certificate and algorithm rules as in Pdf.
                    var alg = cert.PublicKey.Oid.FriendlyName == "RSA" ? "RS256" : cert.PublicKey.Oid.FriendlyName == "ECC" ? "ES256" : throw new InvalidOperationException("Unsupported key algorithm");

                    // The path carries the RentriNumIscizioneSito option rather than an identifier
                    // of this form.
                    string api = $"{DbUtils.GetStartupOptions().RentriUrl}/formulari/v1.0/caricamenti/{DbUtils.GetStartupOptions().RentriNumIscizioneSito}";

                    // Unico identificativo per la singola richiesta
                    var uuid = Guid.NewGuid().ToString();

                    // Contenuto della richiesta (vuoto)
                    var content = new StringContent("", Encoding.UTF8, "application/json");

                    // Costruisci i parametri del token per l'autenticazione
                    var token_handler = new JsonWebTokenHandler();
                    var token_descriptor = new SecurityTokenDescriptor
                    {
                        AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
                        Audience = DbUtils.GetStartupOptions().RentriAud,
                        Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                        Claims = new Dictionary<string, object> { { "jti", uuid } },
                        SigningCredentials = alg == "RS256" ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
                    };

                    string id_auth = token_handler.CreateToken(token_descriptor);

                    // Costruisci il digest del content HTTP
                    var sha256 = SHA256.Create();
                    var digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(await content.ReadAsByteArrayAsync()));

                    // Costruisci Agid-JWT-Signature
                    var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
                    token_descriptor.Claims.Add("signed_headers", signed_headers);
                    string agid_jws = token_handler.CreateToken(token_descriptor);

                    // Invia la chiamata
                    var client = new HttpClient()
                    {
                        DefaultRequestHeaders =
                        {
                            { "Authorization", "Bearer " + id_auth  },
                            { "Digest", digest  },
                            { "Agid-JWT-Signature", agid_jws },
                            { "Accept", "application/json, application/problem+json"  }
                        }
                    };

                    // PUT with the empty content whose digest was signed in the Agid-JWT-Signature
                    // token.
                    var result = await client.PutAsync(api, content);

                    if (!result.IsSuccessStatusCode)
                    {
                        // A remote failure answers with the remote status and leaves the record
                        // untouched.
                        throw CreateHttpResponseException(result.StatusCode, result.ReasonPhrase);
                    }

                    object message = null;
                    // After a successful PUT the record is rewritten with DB_REWRITE and returned.
                    FirCartaceoDb.Write(ref cmd, DbMessage.DB_REWRITE, ref fir, ref message, true);

                    FacileJson<FirCartaceoDb> json = new FacileJson<FirCartaceoDb>();
                    if (json.Data == null) json.Data = new List<FirCartaceoDb>();
                    json.Data.Add(fir);
                    json.RecordsTotal++;
                    return json;
                }
            }
            catch (RsaException e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException e)
            {
                int codiceErrore = 0;  
                if (e.Errors.Count > 0) codiceErrore = e.Errors[0].NativeError;
                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codiceErrore, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (CryptographicException e)
            {
                Log.Error($"Generata CryptographicException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (HttpException e)
            {
                Log.Error($"Generata HttpException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }

        /// <summary>
        /// Restituisce le copie cartacee disponibili per la conferma.
        /// </summary>
        /// <param name="codice">Id del Fir</param>
        /// <returns>Elenco delle copie cartacee disponibili</returns>
        [HttpGet]
        [Route("api/rentri/fir-cartaceo-emessi/disponibili/{codice}")]
        public async Task<GenericJson> Disponibili(int codice)
        {
            DbUtils.RentriSetupCheck(Request);
            if (codice == 0) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");

            try
            {
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();

                    OdbcCommand cmd = new OdbcCommand() { Connection = connection };
                    FirCartaceoDb fir = new FirCartaceoDb();
                    // Availability is asked only for a validated form that has not been cancelled.
                    if (!FirCartaceoDb.Search(ref cmd, codice, ref fir)) throw CreateHttpResponseException(HttpStatusCode.NotFound, "Risorsa non trovata");
                    if (string.IsNullOrWhiteSpace(fir.fir_blocco)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Codice Blocco non presente");
                    if (string.IsNullOrWhiteSpace(fir.fir_transaction_id)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Vidimazione non ancora richiesta");
                    if (fir.fir_progressivo == 0) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Fir non ancora vidimato");
                    if (string.IsNullOrWhiteSpace(fir.fir_checksum)) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Fir non ancora vidimato");
                    if (fir.fir_annullato || fir.fir_data_annullamento != null) throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Fir annullato");

                    // The connection is closed before the remote call, since nothing is written
                    // back.
                    connection.Close();

                    // Card
                    var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);
                    var alg = cert.PublicKey.Oid.FriendlyName == "RSA" ? "RS256" : cert.PublicKey.Oid.FriendlyName == "ECC" ? "ES256" : throw new InvalidOperationException("Unsupported key algorithm");

                    // The path carries the RentriCertIssuer option, the same value used as the JWT
                    // issuer; the form loaded above only decides whether the call is made.
                    string api = $"{DbUtils.GetStartupOptions().RentriUrl}/formulari/v1.0/copia-cartacea/conferma/{DbUtils.GetStartupOptions().RentriCertIssuer}";

                    // Unico identificativo per la singola richiesta
                    var uuid = Guid.NewGuid().ToString();

                    // Contenuto della richiesta (vuoto)
                    var content = new StringContent("", Encoding.UTF8, "application/json");

                    // Costruisci i parametri del token per l'autenticazione
                    var token_handler = new JsonWebTokenHandler();
                    var token_descriptor = new SecurityTokenDescriptor
                    {
                        AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
                        Audience = DbUtils.GetStartupOptions().RentriAud,
                        Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                        Claims = new Dictionary<string, object> { { "jti", uuid } },
                        SigningCredentials = alg == "RS256" ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
                    };

                    string id_auth = token_handler.CreateToken(token_descriptor);

                    // Costruisci il digest del content HTTP
                    var sha256 = SHA256.Create();
                    var digest = "SHA-256=" + Convert.ToBase64String(sha256.ComputeHash(await content.ReadAsByteArrayAsync()));

                    // Costruisci Agid-JWT-Signature
                    var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };
                    token_descriptor.Claims.Add("signed_headers", signed_headers);
                    string agid_jws = token_handler.CreateToken(token_descriptor);

                    // Query Param
                    var queryParams = new Dictionary<string, string> { };
                    var uriBuilder = new UriBuilder(api);
                    var query = HttpUtility.ParseQueryString(uriBuilder.Query);
                    foreach (var queryParam in queryParams)
                    {
                        query[queryParam.Key] = queryParam.Value;
                    }
                    uriBuilder.Query = query.ToString();
                    var urlWithQuery = uriBuilder.ToString();

                    var client = new HttpClient()
                    {
                        DefaultRequestHeaders =
                        {
                            { "Authorization", "Bearer " + id_auth  },
                            { "Digest", digest  },
                            { "Agid-JWT-Signature", agid_jws },
                            { "Accept", "application/json, application/problem+json"  }
                        }
                    };

                    // GET with the signed tokens, like the other remote reads.
                    var result = await client.GetAsync(urlWithQuery);

                    if (!result.IsSuccessStatusCode)
                    {
                        throw CreateHttpResponseException(result.StatusCode, result.ReasonPhrase);
                    }

                    string returnContent = await result.Content.ReadAsStringAsync();
                    // The answer is parsed as a JSON array; text that does not load as one is
                    // reported as an RsaException.
                    JsonArray jad = new JsonArray();
                    if (!jad.Load(returnContent)) throw new RsaException(ConversioneJsonMsg, ConversioneJsonErr);
                    jad.EmitCompact = false;

                    GenericJson rdisp = new GenericJson();
                    // Each array element becomes an ExpandoObject through ConvertToExpandoObject;
                    // an empty array leaves Data null and RecordsTotal 0.
                    for (int i = 0; i < jad.Size; i++)
                    {
                        ExpandoObject item = DbUtils.ConvertToExpandoObject(jad.ObjectAt(i));
                        if (rdisp.Data == null) rdisp.Data = new List<ExpandoObject>();
                        rdisp.Data.Add(item);
                        rdisp.RecordsTotal++;
                    }
                    return rdisp;
                }
            }
            catch (RsaException e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.RSA_EXCEPTION, e.GetError(), e.Message, e.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (OdbcException e)
            {
                int codiceErrore = 0;  
                if (e.Errors.Count > 0) codiceErrore = e.Errors[0].NativeError;
                RsaResponse error = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, codiceErrore, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
            catch (CryptographicException e)
            {
                Log.Error($"Generata CryptographicException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (HttpException e)
            {
                Log.Error($"Generata HttpException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (HttpResponseException e)
            {
                Log.Error($"Generata HttpResponseException non gestita : {e.GetType().FullName}: {e.Message}\n{e.StackTrace}\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse error = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, error);
            }
        }
    }
}
