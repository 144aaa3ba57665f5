/*
 * Renders product labels from text templates in the template folder under the working directory,
 * each named eti plus a five-digit number. Get builds one label per movement row of a given year
 * and load, and Post builds one per code-and-quantity item sent by the client. Both open an ODBC
 * connection, ask Articolo for each article's price, code and description, add the quantity and
 * render the model with Mustachio. Errors become HTTP 500 responses carrying an RsaResponse, while
 * Post rejects malformed input with 400 before touching the database.
 */
namespace FacileWebApiService.Controller
{
    using System;
    using System.Collections.Generic;
    using System.Data.Odbc;
    using System.Dynamic;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Web.Http;
    using System.Web.Http.Cors;
    using Helpers;
    using Models;

    /**
     * Richiesta di stampa etichette
     */
    public class Etichette
    {
        /// <summary>
        /// Post passes this code to Articolo to find the article and its price, and it also becomes
        /// the label's ean13 value.
        /// </summary>
        public string codice { get; set; }
        public int formato { get; set; }
        /// <summary>
        /// Copied unchanged into the label's qta.
        /// </summary>
        public int quantita { get; set; }
    }

    /// <summary>
    /// Allows cross-origin calls from any origin, with any header and method.
    /// </summary>
    [EnableCors("*", "*", "*")]
    public class EtichetteController : RsaApiController
    {
        /// <summary>
        /// Neither route has a formato segment, since the second ends in the literal word formato,
        /// so formato is bound from the query string and defaults to 0, which selects eti00000.txt.
        /// </summary>
        [HttpGet]
        [Route("api/etichette/{anno:int}/{numcar:int}")]
        [Route("api/etichette/{anno:int}/{numcar:int}/formato")]
        public FacileJson<string> Get(int anno, int numcar, int formato = 0)
        {
            FacileJson<string> result = new FacileJson<string>();
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand { Connection = conn };

                    // A missing template folder is created, but a missing template file still
                    // raises RsaException, reported as HTTP 500; for formato 12 the file read is
                    // template\eti00012.txt.
                    string path = Directory.GetCurrentDirectory();
                    path += "\\template";
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    string fileName = string.Format("eti{0:00000}.txt", formato);
                    path += "\\";
                    path += fileName;
                    if (!File.Exists(path))
                    {
                        throw new RsaException(RsaException.TemplateFileNotFoundMsg, RsaException.TemplateFileNotFoundErr);
                    }

                    List<MovimentiDb> movimenti = new List<MovimentiDb>();
                    // ODBC binds ? placeholders by position, so the parameters must be added in
                    // this order: year first, then load number. Only movements with mov_tipo 0 are
                    // read, in row order.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.movimen2 WHERE mov_anno = ? AND mov_num_car = ? AND mov_tipo = 0 ORDER BY mov_anno, mov_num_car, mov_row", 0, 0);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@anno", OdbcType.Int).Value = anno;
                    cmd.Parameters.Add("@numcar", OdbcType.Int).Value = numcar;
                    OdbcDataReader reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        MovimentiDb mov = new MovimentiDb();
                        DbUtils.Initialize(ref mov);
                        DbUtils.SqlRead(ref reader, ref mov, MovimentiDb.GetJoinExcludeFields(), false);
                        movimenti.Add(mov);
                    }
                    // All rows are buffered and the reader is closed before Articolo runs further
                    // queries on the same command and connection.
                    reader.Close();

                    foreach (MovimentiDb mov in movimenti)
                    {
                        var template = Mustachio.Parser.Parse(File.ReadAllText(path));

                        dynamic model = Articolo(ref cmd, mov.mov_codice);
                        model.num_mov = mov.mov_serial;
                        // The movement quantity is rounded up to a whole label count, so 2.3
                        // becomes 3 and 2.0 stays 2.
                        model.qta = (int)Math.Ceiling(mov.mov_quantita);

                        var content = template(model);
                        // Data is created with the first label, so RecordsTotal equals the number
                        // of rendered labels.
                        if (result.Data == null)
                        {
                            result.Data = new List<string>();
                        }
                        result.Data.Add((string)content);
                        result.RecordsTotal++;
                    }
                    conn.Close();
                }
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                // Reports the native code of the first ODBC error, or 0 when the exception carries
                // none.
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                {
                    nativeError = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                // This clause comes before catch (Exception), so an HttpResponseException from the
                // try body keeps its own status instead of becoming a generic 500. It is only
                // logged and rethrown.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            return result;
        }

        /// <summary>
        /// The label fields of an article: list price (with tax when dit_iva_inc is 0), code as EAN
        /// and description. The caller adds the quantity.
        /// </summary>
        private static dynamic Articolo(ref OdbcCommand cmd, string codice)
        {
            // Each Search fills its object in place through ref, and every lookup reuses the
            // caller's command.
            ArtAnagDb anag = new ArtAnagDb();
            ArtAnagDb.Search(ref cmd, codice, ref anag, false, false);

            ListiniDb listino = new ListiniDb();
            // dit_listino from the company options chooses which price list supplies lis_netto.
            ListiniDb.Search(ref cmd, codice, DbUtils.GetImpoOptions().dit_listino, ref listino, false, false);

            double prezzo = listino.lis_netto;
            if (DbUtils.GetImpoOptions().dit_iva_inc == 0)
            {
                CodivaDb iva = new CodivaDb();
                CodivaDb.Search(ref cmd, anag.ana_iva, ref iva, false);
                // For example, lis_netto 10.00 with iva_aliq 22 gives 10 × 1.22 = 12.20.
                prezzo *= 1d + iva.iva_aliq / 100d;
            }
            // Rounded to cents, half away from zero, before it is formatted with the currency
            // symbol and separators of the server's current culture.
            prezzo = Math.Round(prezzo, 2, MidpointRounding.AwayFromZero);

            dynamic model = new ExpandoObject();
            model.prezzo = prezzo.ToString("C", CultureInfo.CurrentCulture);
            // The article code is used unchanged as the EAN-13 value; no check digit is computed
            // here.
            model.ean13 = codice;
            model.desc = anag.ana_desc1;
            return model;
        }

        /// <summary>
        /// Returns one rendered label of template id per row sent, from the row's article
        /// (description, code, list price with tax) and quantity, as Get does for a load.
        /// </summary>
        public FacileJson<string> Post(int id, [FromBody] FacileJson<Etichette> value)
        {
            // These checks run outside the try block, so they reach the client as 400 responses
            // rather than being wrapped as 500. RecordsTotal must match the item count, so 3 items
            // with RecordsTotal 2 are rejected.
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

            FacileJson<string> result = new FacileJson<string>();
            string path = Directory.GetCurrentDirectory();
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();
                    OdbcCommand cmd = new OdbcCommand();
                    cmd.Connection = conn;

                    path += "\\template";
                    if (!Directory.Exists(path))
                    {
                        Directory.CreateDirectory(path);
                    }
                    // id picks the template, so id 7 reads template\eti00007.txt.
                    string fileName = string.Format("eti{0:00000}.txt", id);
                    path += "\\";
                    path += fileName;
                    if (!File.Exists(path))
                    {
                        throw new RsaException(RsaException.TemplateFileNotFoundMsg, RsaException.TemplateFileNotFoundErr);
                    }

                    // Parsed once and reused for every item.
                    var template = Mustachio.Parser.Parse(File.ReadAllText(path));

                    foreach (Etichette eti in value.Data)
                    {
                        dynamic model = Articolo(ref cmd, eti.codice);
                        // Unlike in Get, the quantity is used as sent, without rounding, and no
                        // num_mov is set.
                        model.qta = eti.quantita;

                        var content = template(model);
                        if (result.Data == null)
                        {
                            result.Data = new List<string>();
                        }
                        result.Data.Add((string)content);
                        result.RecordsTotal++;
                    }
                    conn.Close();
                }
            }
            catch (RsaException ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (OdbcException ex)
            {
                int nativeError = 0;
                if (ex.Errors.Count > 0)
                {
                    nativeError = ex.Errors[0].NativeError;
                }
                RsaResponse response = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, nativeError, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            catch (HttpResponseException ex)
            {
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                RsaResponse response = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, response);
            }
            return result;
        }
    }
}
