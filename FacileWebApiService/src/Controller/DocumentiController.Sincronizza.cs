/*
 * Sincronizza reads invoices that have no sync time from the local ODBC database, along with their
 * rows and, when serial management is on, their serial numbers. It posts each invoice to a remote
 * API with basic authentication, then stamps fat_sync_time on the invoices the remote side
 * accepted. The local connection is opened for the read, closed during the HTTP calls and reopened
 * for the updates. GetInterval reports, for one year and document type, the first and last
 * document dates and, for a valid register code, the lowest and highest document numbers. Both
 * routes turn failures into a 500 carrying an RsaResponse, except HttpResponseException, which is
 * logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Dynamic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.ViewModel;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using Serilog;

namespace FacileWebApiService.Controller
{
    public partial class DocumentiController : RsaApiController
    {
        /// <summary>
        /// Expects exactly one RemoteApi entry holding the remote base path, the credentials and a
        /// record count. Returns one TableSync per invoice read, in read order, whether or not its
        /// upload succeeded.
        /// </summary>
        [HttpPut]
        [Route("api/documenti/sincronizza")]
        public async Task<FacileJson<TableSync>> Sincronizza([FromBody] FacileJson<RemoteApi> value)
        {
            if (value == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value");
            }

            if (value.Data == null) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null Data value");
            }

            // The count check runs before the one-record check. So Data with 2 items and
            // RecordsTotal 3 reports a mismatch, while 2 items and RecordsTotal 2 reports that
            // only one record is allowed.
            if (value.Data.Count != value.RecordsTotal) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record non corrispondente");
            }

            if (value.Data.Count != 1) {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Il numero di record deve essere pari ad uno");
            }

            try {
                RemoteApi InData = value.Data[0];

                // Trailing slashes are removed so the base path joins with the relative resource
                // used later. A null path, user or password fails here and ends as a generic 500.
                InData.api_path = InData.api_path.Trim();
                InData.api_path = InData.api_path.TrimEnd('/');
                InData.user = InData.user.Trim();
                InData.password = InData.password.Trim();

                // A count of 0 is replaced by 100, and the count is passed to QueryAdapt along
                // with the unsynced-invoice query.
                if (InData.num_records == 0) {
                    InData.num_records = 100; // default value
                }

                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString())) {
                    connection.Open();

                    OdbcCommand cmd = new OdbcCommand {
                        Connection = connection,
                    };

                    List<Documenti> arr_documenti = new List<Documenti>();

                    // Only invoices whose fat_sync_time is still null are read, newest document
                    // date first, so invoices marked at the end of a call drop out of the next
                    // one.
                    cmd.CommandText = DbUtils.QueryAdapt(@"SELECT * FROM admin.fatture2 WHERE  fat_sync_time IS NULL ORDER BY fat_d_doc DESC, fat_anno, fat_tipo, fat_n_doc", InData.num_records);

                    OdbcDataReader reader = cmd.ExecuteReader();

                    while (reader.Read()) {
                        var item = new Documenti();

                        // Only header fields are read into the item, leaving out the join fields
                        // listed by FattureDb.
                        DbUtils.SqlRead<FattureDb>(ref reader, ref item.header, FattureDb.GetJoinExcludeFields());

                        arr_documenti.Add(item);
                    }

                    // Each reader is closed before the same command runs its next query on this
                    // connection.
                    reader.Close();

                    string queryRows = @"
					SELECT * 
					FROM admin.fatrow2 
					WHERE rig_anno = ? AND rig_tipo = ? AND rig_n_doc = ? 
					ORDER BY rig_anno, rig_tipo, rig_n_doc, rig_d_ins, rig_t_ins
					";

                    string querySerial = @"
					SELECT * 
					FROM admin.fatseria
					WHERE sft_anno = ? AND sft_tipo = ? AND sft_n_doc = ?
					ORDER BY sft_anno, sft_tipo, sft_n_doc, sft_d_ins, sft_t_ins, sft_row_id
					";

                    // Both child queries are adapted once and reused for every invoice with
                    // freshly bound parameters.
                    queryRows = DbUtils.QueryAdapt(queryRows);
                    querySerial = DbUtils.QueryAdapt(querySerial);

                    // For each header, its rows are loaded by year, type and number. rows stays
                    // null when the invoice has none, and that also skips the serial lookup below.
                    foreach (Documenti documento in arr_documenti) {
                        cmd.CommandText = queryRows;
                        cmd.Parameters.Clear();

                        // The three keys bind positionally to the ? markers, so they must be added
                        // in the order the query uses them.
                        cmd.Parameters.Add("anno", OdbcType.Int).Value = documento.header.fat_anno;
                        cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = documento.header.fat_tipo;
                        cmd.Parameters.Add("ndoc", OdbcType.Int).Value = documento.header.fat_n_doc;

                        reader = cmd.ExecuteReader();

                        while (reader.Read()) {
                            FatRowDb fatRow = new FatRowDb();

                            DbUtils.SqlRead<FatRowDb>(ref reader, ref fatRow, FatRowDb.GetJoinExcludeFields());

                            if (documento.rows == null) {
                                documento.rows = new List<FatRowDb>();
                            }

                            documento.rows.Add(fatRow);
                        }

                        reader.Close();

                        // Serials are read only when the invoice has rows and the option
                        // dit_gest_seriali is on.
                        if (documento.rows != null && DbUtils.GetImpoOptions().dit_gest_seriali) {
                            cmd.CommandText = querySerial;
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("anno", OdbcType.Int).Value = documento.header.fat_anno;
                            cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = documento.header.fat_tipo;
                            cmd.Parameters.Add("ndoc", OdbcType.Int).Value = documento.header.fat_n_doc;

                            reader = cmd.ExecuteReader();

                            while (reader.Read()) {
                                FatSerialDb fatSeria = new FatSerialDb();

                                DbUtils.SqlRead<FatSerialDb>(ref reader, ref fatSeria);

                                // A serial is attached to the first row with the same year, type,
                                // number, insertion date and insertion time. The break keeps it
                                // from being added twice, and a serial that matches no row is
                                // dropped.
                                foreach (FatRowDb fatRow in documento.rows) {
                                    bool canAppend = (fatSeria.sft_anno == fatRow.rig_anno);

                                    if (fatSeria.sft_tipo != fatRow.rig_tipo) {
                                        canAppend = false;
                                    }

                                    if (fatSeria.sft_n_doc != fatRow.rig_n_doc) {
                                        canAppend = false;
                                    }

                                    if (fatSeria.sft_d_ins != fatRow.rig_d_ins) {
                                        canAppend = false;
                                    }

                                    if (fatSeria.sft_t_ins != fatRow.rig_t_ins) {
                                        canAppend = false;
                                    }

                                    if (canAppend) {
                                        if (fatRow.serials == null) {
                                            fatRow.serials = new List<string>();
                                        }

                                        fatRow.serials.Add(fatSeria.sft_serial);

                                        break;
                                    }

                                }
                            }

                            reader.Close();
                        }

                    }
                    // The connection is closed while the remote calls run and reopened for the
                    // update step.
                    connection.Close();

                    var retJson = new FacileJson<TableSync>();
                    var sync_arr = new List<TableSync>();

                    // Each invoice is posted on its own, as a one-item FacileJson with
                    // RecordsTotal 1.
                    foreach (Documenti documento in arr_documenti) {
                        var sync = new TableSync();

                        sync.anno = documento.header.fat_anno;
                        sync.tipo = documento.header.fat_tipo;
                        sync.codice = documento.header.fat_n_doc;

                        try {
                            // A new client with basic authentication is built for each invoice
                            // from the trimmed path and credentials.
                            var client = new RestClient(new RestClientOptions(InData.api_path) {
                                Authenticator = new HttpBasicAuthenticator(InData.user, InData.password)
                            });

                            var jsonDoc = new FacileJson<Documenti>();

                            if (jsonDoc.Data == null) {
                                jsonDoc.Data = new List<Documenti>();
                            }

                            jsonDoc.Data.Add(documento);
                            jsonDoc.RecordsTotal++;

                            var jsonDocStr = Newtonsoft.Json.JsonConvert.SerializeObject(jsonDoc);

                            // The request is created as GET and then switched to POST before the
                            // JSON body is added.
                            var request = new RestRequest("documenti/postfromsync", Method.Get);

                            request.Method = Method.Post;
                            request.AddJsonBody(jsonDocStr);

                            // execute the request
                            Helpers.Response<FacileJson<TableSync>> resp = (await client.ExecuteAsync(request)).GetResponse<FacileJson<TableSync>>();

                            // On success with at least one returned entry, the remote's first
                            // TableSync replaces the local one and is queued for marking.
                            // Otherwise the local entry, holding only year, type and number, is
                            // returned and the invoice stays unsynced.
                            if (resp.IsSuccessful && resp.json.Data != null && resp.json.RecordsTotal > 0) {
                                sync = resp.json.Data[0];
                                sync_arr.Add(sync);
                            }
                        } catch (RsaException evrerenEx) {
                            sync.ex = new RsaResponse(ExceptionsType.RSA_EXCEPTION, evrerenEx.GetError(), "REMOTE : " + evrerenEx.Message, evrerenEx.GetStackTrace());
                        } catch (Exception ex) {
                            sync.ex = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, "REMOTE : " + ex.Message, ex.StackTrace);
                        } finally {
                            if (retJson.Data == null) {
                                retJson.Data = new List<TableSync>();
                            }

                            retJson.Data.Add(sync);
                            retJson.RecordsTotal++;
                        }
                    }

                    connection.Open();

                    // A fresh command is bound to the reopened connection, and each update clears
                    // its parameters before binding the three keys.
                    cmd = new OdbcCommand {
                        Connection = connection,
                    };

                    // Only entries in sync_arr are marked, and their year, type and number come
                    // from the remote reply. An entry is marked when it carries no error or
                    // carries error code -12. The others keep a null sync time and are picked up
                    // again on the next call.
                    foreach (var sync in sync_arr) {
                        if (sync.ex == null || sync.ex.error == -12) {
                            cmd.Parameters.Clear();
                            cmd.CommandText = DbUtils.QueryAdapt(@"UPDATE admin.fatture2 SET fat_sync_time = Now(), fat_last_update = Now()  WHERE fat_anno = ? AND fat_tipo = ? AND fat_n_doc = ?");

                            cmd.Parameters.Add("anno", OdbcType.Int).Value = sync.anno;
                            cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = sync.tipo;
                            cmd.Parameters.Add("ndoc", OdbcType.Int).Value = sync.codice;

                            cmd.ExecuteNonQuery();
                        }
                    }

                    connection.Close();
                    return retJson;
                }
            } catch (RsaException evrerenEx) {
                var evrerenResp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, evrerenEx.GetError(), evrerenEx.Message, evrerenEx.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenResp);
            } catch (OdbcException odbcEx) {
                var error = 0; if (odbcEx.Errors.Count > 0) { error = odbcEx.Errors[0].NativeError; }

                var evrerenResp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbcEx.Message, odbcEx.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenResp);
            } catch (HttpResponseException htEx) {
                Log.Error("Generata HttpResponseException non gestita : " + htEx.GetType().FullName + ": " + htEx.Message + "\n" + htEx.StackTrace + "\n\n");
                throw;
            } catch (Exception ex) {
                var evrerenResp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenResp);
            }
        }

        /// <summary>
        /// Returns one dynamic item with data_start, data_stop, num_start and num_stop for the
        /// given year and document type.
        /// </summary>
        [HttpGet]
        [Route("api/documenti/getinterval/{anno}/{tipo}")]
        [Route("api/documenti/getinterval/{anno}/{tipo}/{registro}")]
        public GenericJson GetInterval(int anno, int tipo, string registro = "")
        {
            try {
                // Apertura della connessione al Database
                using (OdbcConnection connection = new OdbcConnection(DbUtils.GetConnectionString())) {
                    connection.Open();

                    OdbcCommand cmd = new OdbcCommand {
                        Connection = connection,
                    };

                    long num_start = 0;
                    long num_stop = 0;
                    // These defaults, the first and last day of anno, are returned when no invoice
                    // of that year and type exists. A year outside 1 to 9999 throws here and ends
                    // as a generic 500.
                    DateTime data_start = new DateTime(anno, 1, 1);
                    DateTime data_stop = new DateTime(anno, 12, 31);

                    //Prendo la data inizio
                    string query = @"SELECT fat_d_doc FROM admin.fatture2 WHERE fat_anno = ? AND fat_tipo = ? ORDER BY fat_d_doc";

                    // QueryAdapt gets 1 and 0 with each of these queries, and the while loop keeps
                    // the value of the last row it reads.
                    cmd.CommandText = DbUtils.QueryAdapt(query, 1, 0);

                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
                    cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = tipo;

                    OdbcDataReader reader = cmd.ExecuteReader();

                    while (reader.Read()) {
                        data_start = reader.GetDateTime(0);
                    }

                    reader.Close();

                    //Prendo la data fine
                    query = @"SELECT fat_d_doc FROM admin.fatture2 WHERE fat_anno = ? AND fat_tipo = ? ORDER BY fat_d_doc DESC";

                    cmd.CommandText = DbUtils.QueryAdapt(query, 1, 0);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
                    cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = tipo;

                    reader = cmd.ExecuteReader();

                    while (reader.Read()) {
                        data_stop = reader.GetDateTime(0);
                    }

                    reader.Close();

                    //Se il registro non e' vuoto
                    registro = registro.Trim().ToUpper();

                    // The register is upper-cased before the test, so "ab" is accepted as "AB". An
                    // empty code, one longer than two characters, or one holding non-letters such
                    // as "A1" skips the number queries and leaves num_start and num_stop at 0.
                    if (!string.IsNullOrWhiteSpace(registro) && registro.Length <= 2 && System.Text.RegularExpressions.Regex.IsMatch(registro, "^[A-Z]+$")) {
                        //Prendo la numerazione start
                        query = @"SELECT fat_n_doc FROM admin.fatture2 WHERE fat_anno = ? AND fat_tipo = ? AND fat_registro = ? ORDER BY fat_n_doc";

                        cmd.CommandText = DbUtils.QueryAdapt(query, 1, 0);
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
                        cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = tipo;
                        cmd.Parameters.Add("registro", OdbcType.VarChar).Value = registro;

                        reader = cmd.ExecuteReader();

                        while (reader.Read()) {
                            // fat_n_doc is read as a 32-bit integer and widened into the long
                            // fields.
                            num_start = reader.GetInt32(0);
                        }

                        reader.Close();

                        //Prendo la numerazione stop
                        query = @"SELECT fat_n_doc FROM admin.fatture2 WHERE fat_anno = ? AND fat_tipo = ? AND fat_registro = ? ORDER BY fat_n_doc DESC";

                        cmd.CommandText = DbUtils.QueryAdapt(query, 1, 0);
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("anno", OdbcType.Int).Value = anno;
                        cmd.Parameters.Add("tipo", OdbcType.SmallInt).Value = tipo;
                        cmd.Parameters.Add("registro", OdbcType.VarChar).Value = registro;

                        reader = cmd.ExecuteReader();

                        while (reader.Read()) {
                            num_stop = reader.GetInt32(0);
                        }

                        reader.Close();
                    }

                    connection.Close();

                    // Data is created on the first add, so a successful call returns exactly one
                    // item with RecordsTotal 1.
                    GenericJson json = new GenericJson();

                    IDictionary<string, object> item = new ExpandoObject();

                    item.Add("data_start", data_start);
                    item.Add("data_stop", data_stop);
                    item.Add("num_start", num_start);
                    item.Add("num_stop", num_stop);

                    if (json.Data == null) {
                        json.Data = new List<ExpandoObject>();
                    }

                    json.Data.Add((ExpandoObject)item);
                    json.RecordsTotal++;

                    return json;
                }
            } catch (RsaException evrerenEx) {
                var evrerenResp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, evrerenEx.GetError(), evrerenEx.Message, evrerenEx.GetStackTrace());

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenResp);
            } catch (OdbcException odbcEx) {
                var error = 0; if (odbcEx.Errors.Count > 0) { error = odbcEx.Errors[0].NativeError; }

                var evrerenResp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, error, odbcEx.Message, odbcEx.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenResp);
            } catch (HttpResponseException htEx) {
                Log.Error("Generata HttpResponseException non gestita : " + htEx.GetType().FullName + ": " + htEx.Message + "\n" + htEx.StackTrace + "\n\n");
                throw;
            } catch (Exception ex) {
                var evrerenResp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);

                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, evrerenResp);
            }
        }

    }
}
