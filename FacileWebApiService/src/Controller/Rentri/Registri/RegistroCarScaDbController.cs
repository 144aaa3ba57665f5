/*
 * Serves read endpoints for a waste-movement register stored in admin.regcarsca over ODBC, plus
 * one endpoint that pulls movements from the remote RENTRI service. Blank proposes the next
 * progressive code for a register and year. GetList builds its SQL from the query-string filter,
 * search, order and paging values, and in joined mode loads three child movement lists per row on
 * the same connection. GetFromRentri signs two JWTs with a client certificate, calls the remote
 * API, and maps each returned movement into a RegistroCarScaDb after a lookup in admin.cauoperaz.
 * Each endpoint turns exceptions into an HttpResponseException that carries an RsaResponse.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models.Rentri;
using FacileWebApiService.Models.Rentri.Registri;
using FacileWebApiService.ViewModel.Rentri;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;


namespace FacileWebApiService.Controller.Rentri.Registri
{
    [EnableCors("*", "*", "*")]
    public partial class RegistroCarScaDbController : RsaApiController
    {
        /// <summary>
        /// Added to every x value, in millimetres, before conversion. At zero it leaves x
        /// unchanged.
        /// </summary>
        private const float Xoffset = 0;
        /// <summary>
        /// Added to every y value, in millimetres, before conversion, so y positions move down by 2
        /// mm. For example, y = 10 mm becomes 8 mm, which is about 22.68 points.
        /// </summary>
        private const float Yoffset = -2;


        /// <summary>
        /// Applies the axis offset, then converts with 72 points per inch over 25.4 mm per inch.
        /// Example: x = 25.4 gives exactly 72 points, while y = 25.4 becomes 23.4 mm and about
        /// 66.33 points.
        /// </summary>
        public static float ConvertMmToPoints(float mm, bool x = true)
        {
            if (x)
                mm += Xoffset;
            else
                mm += Yoffset;

            // The cast is needed because the literal 25.4 is a double, which makes the whole
            // expression double.
            return (float)(mm * 72f / 25.4);
        }


        /// <summary>
        /// Returns a one-item template holding today's date, the year and the next free rcs_codice
        /// for the register. An anno of 0 means the year comes from dit_anno in GetImpoOptions.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/registri/movimenti/blank/{registro}")]
        [Route("api/rentri/registri/movimenti/blank/{registro}/{anno}")]
        public FacileJson<RegistroCarScaDb> Blank(string registro, int anno = 0)
        {

            try
            {
                using (var connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    connection.Open();
                    var command = new OdbcCommand { Connection = connection };
                    FacileJson<RegistroCarScaDb> output = new FacileJson<RegistroCarScaDb>();

                    command.Parameters.Clear();
                    // COALESCE makes the aggregate return 0 instead of NULL for a register and
                    // year with no rows. The query therefore always yields one row, and the loop
                    // below runs once. Example: if the highest code is 41 the template gets 42,
                    // and if there are no rows it gets 1.
                    command.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(rcs_codice),0) AS codice FROM admin.regcarsca WHERE rcs_registro = ? AND rcs_anno = ?");
                    command.Parameters.Add("@registro", OdbcType.VarChar).Value = registro.Trim();
                    // The same anno-or-default rule is repeated in the item below, so the year
                    // searched and the year returned stay the same.
                    command.Parameters.Add("@anno", OdbcType.Int).Value = anno != 0 ? anno : DbUtils.GetImpoOptions().dit_anno;
                    OdbcDataReader r1 = command.ExecuteReader();
                    while (r1.Read())
                    {
                        // Only the date, year and code are filled in. The register passed in is
                        // used for the lookup but is not copied into the item.
                        var item = new RegistroCarScaDb
                        {
                            rcs_data = DateTime.Now,
                            rcs_anno = anno != 0 ? anno : DbUtils.GetImpoOptions().dit_anno,
                            rcs_codice = 1 + r1.GetInt32(r1.GetOrdinal("codice")),
                        };
                        if (output.Data == null) output.Data = new List<RegistroCarScaDb>();
                        output.Data.Add(item);
                        // RecordsTotal counts the items added, so it is 1 here.
                        output.RecordsTotal++;
                    }
                    r1.Close();
                    connection.Close();
                    return output;
                }
            }
            catch (RsaException rsae)
            {
                // An RsaException carries its own error code and stack trace, which are passed on
                // in the 500 response.
                RsaResponse rsr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsae.GetError(), rsae.Message, rsae.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsr);
            }
            catch (OdbcException oe)
            {
                int errcode = 0;
                if (oe.Errors.Count > 0)
                {
                    // Uses the driver's native error code from the first ODBC error, and stays 0
                    // when the exception lists no errors.
                    errcode = oe.Errors[0].NativeError;
                }
                RsaResponse rsr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errcode, oe.Message, oe.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsr);

            }
            catch (HttpResponseException hre)
            {
                // A response exception that is already built keeps its own status code. It is only
                // logged and rethrown, so it is not wrapped again as a 500.
                Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                // Any other failure becomes a generic 500 response with error code 0.
                RsaResponse rsr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsr);
            }
        }



        /// <summary>
        /// Returns a page of register rows. The top and skip values go to QueryAdapt for paging.
        /// filter is a raw SQL condition, search is a LIKE pattern matched against several columns,
        /// and orderby is a column list. With inlinecount, RecordsTotal reports the total across
        /// all pages instead of the rows on this page.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/registri/movimenti/get")]
        public FacileJson<RegistroCarScaDb> GetList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = false)
        {

            try
            {
                // A filter that SqlDangerCheck flags is rejected before any connection is opened,
                // and the client gets a 500 carrying the reserved-words error.
                if (filter.SqlDangerCheck())
                    throw new RsaException(RsaException.ReservedWordsMsg, RsaException.ReservedWordsErr);
                using (var connection = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    FacileJson<RegistroCarScaDb> output = new FacileJson<RegistroCarScaDb>();

                    connection.Open();
                    var command = new OdbcCommand { Connection = connection };
                    // The search text is upper-cased and passed through SqlQuote. No wildcards are
                    // added here, so the caller must include any % characters for a partial match.
                    string s_search = string.IsNullOrWhiteSpace(search) ? "" : search.ToUpper().SqlQuote();
                    long count = 0;
                    // The count query repeats the WHERE clause of the page query. If a condition
                    // is changed in only one of them, the total and the page will disagree.
                    if (inlinecount)
                    {
                        string cmd;
                        // The joined count needs the same LEFT JOINs, because the joined search
                        // refers to cli_desc, eer_code and eer_name.
                        if (joined)
                            cmd = @"
							SELECT COUNT(*) 
							FROM admin.regcarsca
							LEFT JOIN admin.clienti1 ON rcs_cli = cli_codice
							LEFT JOIN admin.codici_eer ON rcs_eer = eer_id";
                        else
                            cmd = "SELECT COUNT(*) FROM admin.regcarsca";

                        // rcs_codice > 0 is always applied, so rows with a code of zero or less
                        // are never counted or returned. It also means each later condition can be
                        // appended with AND.
                        if (string.IsNullOrWhiteSpace(filter))
                            cmd += " WHERE rcs_codice > 0";
                        else
                            cmd += " WHERE rcs_codice > 0 AND (" + filter + ")";
                        if (!string.IsNullOrWhiteSpace(search))
                        {
                            // Numeric codes are cast to VARCHAR and trimmed so LIKE can match them
                            // as text. The joined variant also searches the client description and
                            // the EER code and name.
                            if (joined)
                                cmd += " AND (" +
                                    "rcs_registro LIKE " + s_search + " OR " +
                                    "TRIM(CAST(rcs_codice AS VARCHAR(15))) LIKE " + s_search + "  OR " +
                                    "cli_desc LIKE " + s_search + " OR " +
                                    "eer_code LIKE " + s_search + " OR " +
                                    "eer_name LIKE " + s_search + " OR " +
                                    "TRIM(CAST(rcs_codice_rentri AS VARCHAR(15))) LIKE " + s_search + ")";
                            else
                                cmd += " AND (" +
                                    "rcs_registro LIKE " + s_search + " OR " +
                                    "TRIM(CAST(rcs_codice AS VARCHAR(15))) LIKE " + s_search + " OR " +
                                    "TRIM(CAST(rcs_codice_rentri AS VARCHAR(15))) LIKE " + s_search + ")";
                        }
                        command.CommandText = DbUtils.QueryAdapt(cmd);
                        // The count result is converted with Convert.ToInt64, so a driver that
                        // returns int or decimal still works.
                        count = Convert.ToInt64(command.ExecuteScalar());
                    }

                    {
                        // In the page query the client description is qualified as cli.cli_desc,
                        // while the count query uses it without a qualifier.
                        string cmd = joined ? RegistroCarScaDb.GetJoinQuery() : "SELECT * FROM admin.regcarsca";

                        if (string.IsNullOrWhiteSpace(filter))
                            cmd += " WHERE rcs_codice > 0";
                        else
                            cmd += " WHERE rcs_codice > 0 AND (" + filter + ")";
                        if (!string.IsNullOrWhiteSpace(search))
                        {
                            if (joined)
                                cmd += " AND (" +
                                    "rcs_registro LIKE " + s_search + " OR " +
                                    "TRIM(CAST(rcs_codice AS VARCHAR(15))) LIKE " + s_search + " OR " +
                                    "cli.cli_desc LIKE " + s_search + " OR " +
                                    "eer_code LIKE " + s_search + " OR " +
                                    "eer_name LIKE " + s_search + " OR " +
                                    "TRIM(CAST(rcs_codice_rentri AS VARCHAR(15))) LIKE " + s_search + ")";
                            else
                                cmd += " AND (" +
                                    "rcs_registro LIKE " + s_search + " OR " +
                                    "TRIM(CAST(rcs_codice AS VARCHAR(15))) LIKE " + s_search + " OR " +
                                    "TRIM(CAST(rcs_codice_rentri AS VARCHAR(15))) LIKE " + s_search + ")";
                        }

                        // With no orderby, the newest codes come first.
                        if (string.IsNullOrWhiteSpace(orderby))
                            cmd += " ORDER BY rcs_codice DESC";
                        else
                        {
                            // orderby is checked by IsOrderByList before it is concatenated. A
                            // rejected list produces a 400, which the HttpResponseException catch
                            // logs and rethrows unchanged.
                            if (!orderby.IsOrderByList())
                                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Ordinamento non valido");
                            cmd += " ORDER BY " + orderby;
                        }

                        // Paging is added by QueryAdapt from top and skip.
                        command.CommandText = DbUtils.QueryAdapt(cmd, top, skip);
                    }
                    OdbcDataReader r1 = command.ExecuteReader();
                    while (r1.Read())
                    {
                        var item = new RegistroCarScaDb();
                        // In non-joined mode, GetJoinExcludeFields tells SqlRead to skip the
                        // join-only properties, because the plain SELECT * has no such columns. In
                        // joined mode, null means every field is read.
                        DbUtils.SqlRead<RegistroCarScaDb>(ref r1, ref item, joined ? null : RegistroCarScaDb.GetJoinExcludeFields());

                        if (output.Data == null) output.Data = new List<RegistroCarScaDb>();
                        output.Data.Add(item);
                        output.RecordsTotal++;
                    }
                    r1.Close();

                    // Each joined row triggers three more queries on the same connection, for
                    // hazardous movements, RAEE and intermediaries. A page of N rows therefore
                    // costs 3N queries on top of the page query and the optional count.
                    if (output.Data != null && joined)
                    {
                        foreach (var item in output.Data)
                        {
                            // The lists are created even when no child rows exist, so joined
                            // output always has empty lists rather than nulls.
                            if (item.mcp_list == null)
                                item.mcp_list = new List<MovCarPericoloDb>();
                            if (item.mra_list == null)
                                item.mra_list = new List<MovRaeeDb>();
                            if (item.min_list == null)
                                item.min_list = new List<MovIntermediariDb>();

                            // The command object is reused, so its parameters must be cleared
                            // first. The positional ? markers are bound in order: register, year,
                            // code.
                            command.Parameters.Clear();
                            command.CommandText = DbUtils.QueryAdapt(MovCarPericoloDb.GetJoinQuery() + " WHERE mcp_registro = ? AND mcp_anno = ? AND mcp_codice = ? ORDER BY mcp_id");
                            command.Parameters.Add("@registro", OdbcType.VarChar).Value = item.rcs_registro;
                            command.Parameters.Add("@anno", OdbcType.Int).Value = item.rcs_anno;
                            command.Parameters.Add("@codice", OdbcType.Int).Value = item.rcs_codice;
                            // The reader variable is reused for each child query. Every earlier
                            // reader is closed before the next ExecuteReader, so the shared
                            // connection only ever has one reader open.
                            r1 = command.ExecuteReader();
                            while (r1.Read())
                            {
                                var mov = new MovCarPericoloDb();
                                DbUtils.SqlRead<MovCarPericoloDb>(ref r1, ref mov);

                                item.mcp_list.Add(mov);
                            }
                            r1.Close();

                            // RAEE movements are loaded with the same key and reuse pattern,
                            // ordered by mra_id.
                            command.Parameters.Clear();
                            command.CommandText = DbUtils.QueryAdapt(MovRaeeDb.GetJoinQuery() + " WHERE mra_registro = ? AND mra_anno = ? AND mra_codice = ? ORDER BY mra_id");
                            command.Parameters.Add("@registro", OdbcType.VarChar).Value = item.rcs_registro;
                            command.Parameters.Add("@anno", OdbcType.Int).Value = item.rcs_anno;
                            command.Parameters.Add("@codice", OdbcType.Int).Value = item.rcs_codice;
                            r1 = command.ExecuteReader();
                            while (r1.Read())
                            {
                                var mov = new MovRaeeDb();
                                DbUtils.SqlRead<MovRaeeDb>(ref r1, ref mov);

                                item.mra_list.Add(mov);
                            }
                            r1.Close();

                            // Intermediary movements follow the same pattern, ordered by min_id.
                            command.Parameters.Clear();
                            command.CommandText = DbUtils.QueryAdapt(MovIntermediariDb.GetJoinQuery() + " WHERE min_registro = ? AND min_anno = ? AND min_codice = ? ORDER BY min_id");
                            command.Parameters.Add("@registro", OdbcType.VarChar).Value = item.rcs_registro;
                            command.Parameters.Add("@anno", OdbcType.Int).Value = item.rcs_anno;
                            command.Parameters.Add("@codice", OdbcType.Int).Value = item.rcs_codice;
                            r1 = command.ExecuteReader();
                            while (r1.Read())
                            {
                                var mov = new MovIntermediariDb();
                                DbUtils.SqlRead<MovIntermediariDb>(ref r1, ref mov);

                                item.min_list.Add(mov);
                            }
                            r1.Close();
                        }
                    }


                    connection.Close();

                    // Without inlinecount, RecordsTotal stays at the number of rows read for this
                    // page.
                    if (inlinecount)
                        output.RecordsTotal = count;

                    return output;
                }
            }
            catch (RsaException rsae)
            {
                RsaResponse rsr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsae.GetError(), rsae.Message, rsae.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsr);
            }
            catch (OdbcException oe)
            {
                int errcode = 0;
                if (oe.Errors.Count > 0)
                {
                    errcode = oe.Errors[0].NativeError;
                }
                RsaResponse rsr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errcode, oe.Message, oe.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsr);

            }
            catch (HttpResponseException hre)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse rsr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsr);
            }

        }

        /// <summary>
        /// Fetches the register's movements recorded between start and stop from the remote
        /// service, and maps them to RegistroCarScaDb items without writing anything to the
        /// register table.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/registri/movimenti/getfromrentri/{registro}/{start}/{stop}")]
        public async Task<FacileJson<RegistroCarScaDb>> GetFromRentri(string registro, DateTime start, DateTime stop)
        {

            try
            {
                // carico certificato
                var cert = new X509Certificate2(DbUtils.GetStartupOptions().RentriCertPath, DbUtils.GetStartupOptions().RentriCertPassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.EphemeralKeySet);

                // The signing algorithm follows the certificate's key type: RSA keys use RS256 and
                // ECC keys use ES256. Any other key type throws, which ends as a generic 500.
                var alg = cert.PublicKey.Oid.FriendlyName == "RSA" ? "RS256" :
                            cert.PublicKey.Oid.FriendlyName == "ECC" ? "ES256" : throw new InvalidOperationException("Unsupported key algorithm");
                ;

                // genero il jti
                var jti = Guid.NewGuid().ToString();

                // preparo api e content della richiesta
                var api = $"{DbUtils.GetStartupOptions().RentriUrl}/dati-registri/v1.0/operatore/{registro.Trim()}/movimenti?data_registrazione_da={Uri.EscapeDataString(start.ToString("O"))}&data_registrazione_a={Uri.EscapeDataString(stop.ToString("O"))}";
                // This empty body is never sent, because GetAsync issues a plain GET. It exists
                // only to supply the bytes for the digest and the content type for the signed
                // headers.
                var content = new StringContent("", Encoding.UTF8, "application/json");

                // genero l'header (Authorization) della chiamata
                var token_handler = new JsonWebTokenHandler();
                // The x5c header carries the DER certificate in Base64, and audience and issuer
                // come from the startup options. The descriptor is reused, so both tokens share
                // the same jti.
                var token_descriptor = new SecurityTokenDescriptor
                {
                    AdditionalHeaderClaims = new Dictionary<string, object> { { "x5c", new string[] { Convert.ToBase64String(cert.Export(X509ContentType.Cert)) } } },
                    Audience = DbUtils.GetStartupOptions().RentriAud,
                    Issuer = DbUtils.GetStartupOptions().RentriCertIssuer,
                    Claims = new Dictionary<string, object> { { "jti", jti } },
                    SigningCredentials = (alg == "RS256") ? new SigningCredentials(new RsaSecurityKey(cert.GetRSAPrivateKey()), alg) : new SigningCredentials(new ECDsaSecurityKey(cert.GetECDsaPrivateKey()), alg)
                };
                // The Authorization token is created before signed_headers is added to the claims,
                // so it carries only jti. Moving this line below the Add would change its content.
                var id_auth = token_handler.CreateToken(token_descriptor);


                // genero digest del content
                var hash = SHA256.Create();
                // The digest has the form "SHA-256=<Base64 hash>" and is computed over the
                // zero-length content bytes.
                var digest = $"SHA-256={Convert.ToBase64String(hash.ComputeHash(await content.ReadAsByteArrayAsync()))}";

                // genero agid-jwt-header (Agid-JWT-Signature) della chiamata
                var signed_headers = new Dictionary<string, string> { { "digest", digest }, { "content-type", content.Headers.ContentType?.ToString() } };

                // This mutates the descriptor's Claims dictionary, so the next token includes both
                // jti and signed_headers. Adding the same key a second time would throw.
                token_descriptor.Claims.Add(
                    "signed_headers",
                    signed_headers);

                // The second token is sent as the Agid-JWT-Signature header alongside the matching
                // Digest header.
                var id_body = token_handler.CreateToken(token_descriptor);

                // invio richiesta
                var res = await new HttpClient
                {
                    DefaultRequestHeaders = {
                        { "Authorization", $"Bearer {id_auth}" },
                        { "Digest", digest },
                        { "Agid-JWT-Signature", id_body.ToString() },
                        { "Accept", "application/json, application/problem+json" }
                    }
                }.GetAsync(api);

                // The body is read before the status check, so an error body can still be saved.
                string r = await res.Content.ReadAsStringAsync();

                // On failure the raw error body overwrites Log\EsitoGetMovimenti.json under the
                // program path. The remote status and reason phrase are then passed to the caller
                // through the HttpResponseException path.
                if (!res.IsSuccessStatusCode)
                {
                    string logFile = $"{DbUtils.GetProgramPath()}\\Log\\EsitoGetMovimenti.json";
                    File.WriteAllText(logFile, r);
                    throw CreateHttpResponseException(res.StatusCode, res.ReasonPhrase);
                }

                // The body is expected to be a JSON array. Wrapping it as the data property lets
                // it deserialize into MovimentiResponse, whose data is iterated below.
                r = @"{""data"": " + r + "}";

                // This uses System.Text.Json rather than Newtonsoft, so property names on
                // MovimentiResponse must match the JSON under that serializer's default
                // case-sensitive rules.
                MovimentiResponse Response = System.Text.Json.JsonSerializer.Deserialize<MovimentiResponse>(r);

                FacileJson<RegistroCarScaDb> output = new FacileJson<RegistroCarScaDb>();
                if (output.Data == null) output.Data = new List<RegistroCarScaDb>();

                // A new connection is opened for every movement to look up its operation cause by
                // code. If no row matches, the cop fields keep their defaults, and if several
                // match, the last one read wins.
                foreach (MovimentiObj item in Response.data)
                {
                    var causale_operazione = new CausaliOperazioniDb();
                    using (var connection = new OdbcConnection(DbUtils.GetConnectionString()))
                    {
                        connection.Open();
                        var command = new OdbcCommand { Connection = connection, CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.cauoperaz WHERE cop_code  = ?") };

                        command.Parameters.Clear();
                        command.Parameters.Add("code", OdbcType.VarChar).Value = item.riferimenti.causale_operazione;
                        OdbcDataReader r1 = command.ExecuteReader();
                        while (r1.Read())
                        {
                            DbUtils.SqlRead<CausaliOperazioniDb>(ref r1, ref causale_operazione);
                        }




                        r1.Close();
                        connection.Close();
                    }
                    // Missing sections are replaced with empty objects, so the property reads in
                    // the mapping below get default values instead of failing.
                    item.esito = item.esito ?? new Esito();
                    item.integrazione_fir = item.integrazione_fir ?? new IntegrazioneFIR();
                    item.rifiuto = item.rifiuto ?? new RifiutoRegCro();
                    item.rifiuto.quantita = item.rifiuto.quantita ?? new Quantita();
                    item.produttore = item.produttore ?? new ProduttoreRegCro();

                    // The remote progressivo fills both rcs_codice and rcs_codice_rentri. The
                    // register is stored as it appears in the route, while the URL used the
                    // trimmed value.
                    RegistroCarScaDb reg = new RegistroCarScaDb()
                    {
                        rcs_codice = item.riferimenti.numero_registrazione.progressivo,
                        rcs_registro = registro,
                        rcs_anno = item.riferimenti.numero_registrazione.anno,
                        rcs_codice_rentri = item.riferimenti.numero_registrazione.progressivo,
                        eer_code = item.rifiuto.codice_eer,
                        cop_name = causale_operazione.cop_name,
                        cop_code = causale_operazione.cop_code,
                        rcs_cop = causale_operazione.cop_id,
                        rcs_quantita = item.rifiuto.quantita.valore,
                        rcs_um = item.rifiuto.quantita.unita_misura,
                        rcs_peso_verificato = item.esito.peso_verificato_destino,
                        rcs_numero_fir = item.integrazione_fir.numero_fir,
                        cli_desc = item.produttore.denominazione
                    };

                    output.Data.Add(reg);
                    output.RecordsTotal++;
                }

                // RecordsTotal equals the number of movements returned by the remote call.
                return output;

            }

            catch (RsaException rsae)
            {
                RsaResponse rsr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsae.GetError(), rsae.Message, rsae.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsr);
            }
            catch (OdbcException oe)
            {
                int errcode = 0;
                if (oe.Errors.Count > 0)
                {
                    errcode = oe.Errors[0].NativeError;
                }
                RsaResponse rsr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errcode, oe.Message, oe.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsr);
            }
            catch (HttpResponseException hre)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse rsr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsr);
            }
        }


        /// <summary>
        /// Same as GetList, but joined defaults to true, so join columns and child lists are
        /// included unless the query string turns them off.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/registri/movimenti/getjoined")]
        public FacileJson<RegistroCarScaDb> GetJoinedList(int top = 0, int skip = 0, string orderby = "", string search = "", string filter = "", bool inlinecount = false, bool joined = true)
        {
            return GetList(top, skip, orderby, search, filter, inlinecount, joined);
        }


        /// <summary>
        /// Looks up one row by register, year and code through RegistroCarScaDb.Search, which
        /// receives a null command by reference. When nothing is found the response still succeeds,
        /// with Data null and RecordsTotal 0.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/registri/movimenti/get/{registro}/{anno}/{codice}")]
        [Route("api/rentri/registri/movimenti/get/{registro}/{anno}/{codice}/{joined}")]
        public FacileJson<RegistroCarScaDb> Get(string registro, int anno, int codice, bool joined = false)
        {

            try
            {
                FacileJson<RegistroCarScaDb> output = new FacileJson<RegistroCarScaDb>();
                RegistroCarScaDb item = new RegistroCarScaDb();

                OdbcCommand command = null;
                // The item is added only when Search reports a match.
                if (RegistroCarScaDb.Search(ref command, registro, anno, codice, ref item, joined))
                {
                    if (output.Data == null) output.Data = new List<RegistroCarScaDb>();
                    output.Data.Add(item);
                    output.RecordsTotal++;
                }

                return output;
            }
            catch (RsaException rsae)
            {
                RsaResponse rsr = new RsaResponse(ExceptionsType.RSA_EXCEPTION, rsae.GetError(), rsae.Message, rsae.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsr);
            }
            catch (OdbcException oe)
            {
                int errcode = 0;
                if (oe.Errors.Count > 0)
                {
                    errcode = oe.Errors[0].NativeError;
                }
                RsaResponse rsr = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, errcode, oe.Message, oe.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsr);
            }
            catch (HttpResponseException hre)
            {
                Log.Error("Generata HttpResponseException non gestita : " + hre.GetType().FullName + ": " + hre.Message + "\n" + hre.StackTrace + "\n\n");
                throw;
            }
            catch (Exception e)
            {
                RsaResponse rsr = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, e.Message, e.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsr);
            }
        }

        /// <summary>
        /// Always requests the joined form of the single-row lookup.
        /// </summary>
        [HttpGet]
        [Route("api/rentri/registri/movimenti/getjoined/{registro}/{anno}/{codice}")]
        public FacileJson<RegistroCarScaDb> GetJoined(string registro, int anno, int codice)
        {
            return Get(registro, anno, codice, true);
        }

    }
}
