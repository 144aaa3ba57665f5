/*
 * Answers an article inquiry by looking the article up by code, or by barcode when the code does
 * not match, then building one row per web-visible warehouse with its stock, customer and supplier
 * orders, assortment flag, minimum stock and the quantities moved between the start and stop
 * dates. Every query runs on one ODBC connection and one reused command, so the parameters are
 * cleared and re-added before each statement. Warehouse rows must be loaded first, because each
 * later result set is merged into them by warehouse code. Failures are turned into HTTP 500
 * responses that carry an RsaResponse body.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.ViewModel;


namespace FacileWebApiService.Controller
{
    /// <summary>
    /// Derives from RsaApiController, which provides the CreateHttpResponseException helper that
    /// every catch block uses to build the error response.
    /// </summary>
    public class InterrogaArtController : RsaApiController
    {
        /// <summary>
        /// The route binds start and stop as DateTime values taken from the URL segments, and id is
        /// matched against both the article code and the barcode.
        /// </summary>
        [EnableCors(origins: "*", headers: "*", methods: "*")]
        [HttpGet]
        [Route("api/interrogaart/get/{id}/{start}/{stop}")]
        public FacileJson<InterrogaArt> Get(string id, DateTime start, DateTime stop)
        {
            // All database work and the building of the result happen inside this try, so every
            // failure leaves through one of the catch blocks below.
            try
            {
                // The envelope returned to the caller holds a list with this single article and a
                // record counter.
                FacileJson<InterrogaArt> jsonData = new FacileJson<InterrogaArt>();

                // Makes sure the list exists before anything is added, whatever state the
                // constructor leaves Data in.
                if (jsonData.Data == null)
                    jsonData.Data = new List<InterrogaArt>();

                // Filled step by step by the queries below, and codice stays empty while no
                // article has been found.
                InterrogaArt ia = new InterrogaArt();

                // create the connection
                using (OdbcConnection cnn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    // open connection
                    cnn.Open();

                    // Create the Command
                    OdbcCommand cmd = new OdbcCommand
                    {
                        Connection = cnn
                    };

                    // === ricerca articolo principale
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT TOP 1 ana_codice, ana_desc1, ana_desc2 FROM admin.artanag WHERE ana_codice = ?");
                    // The command is reused for every query and ODBC binds ? placeholders by
                    // position, so the collection must be emptied and refilled in the same order
                    // as the placeholders.
                    cmd.Parameters.Clear();
                    // The raw id is bound here, and the barcode fallback binds the same id value.
                    cmd.Parameters.Add("@codice", OdbcType.Char).Value = id;
                    // TOP 1 limits the result to one row, so the loop below sets codice at most
                    // once.
                    OdbcDataReader dr = cmd.ExecuteReader();

                    // legge tutto
                    while (dr.Read())
                    {
                        // Trim removes the padding of the fixed-length column, so the empty-code
                        // test below and the later parameter bindings work on the bare code.
                        ia.codice = dr.GetString(dr.GetOrdinal("ana_codice")).Trim();
                        // The two description parts are joined with a space. For example, "VITE"
                        // and "" give "VITE ", which the next line trims to "VITE".
                        ia.desc = dr.GetString(dr.GetOrdinal("ana_desc1")).Trim() + " " + dr.GetString(dr.GetOrdinal("ana_desc2")).Trim();
                        ia.desc = ia.desc.Trim();
                    }
                    dr.Close();

                    // === ricerca x barcode 
                    if (string.IsNullOrWhiteSpace(ia.codice))
                    {
                        // Runs only when no article has that code. The join with artanag returns
                        // the article code and its descriptions, so an article found through its
                        // barcode fills the same fields.
                        cmd.CommandText = "SELECT TOP 1 bar_codart, ana_desc1, ana_desc2 " +
                            "FROM admin.barcode " +
                            "INNER JOIN admin.artanag ON bar_codart = ana_codice " +
                            "WHERE bar_barcode = ?";
                        // The adapted SQL text replaces the text built above before the query is
                        // executed.
                        cmd.CommandText = DbUtils.QueryAdapt(cmd.CommandText);
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Char).Value = id;
                        // The reader variable is reassigned for each query, and each earlier
                        // reader is closed first because all of them share this connection.
                        dr = cmd.ExecuteReader();

                        // legge tutto
                        while (dr.Read())
                        {
                            ia.codice = dr.GetString(dr.GetOrdinal("bar_codart")).Trim();
                            ia.desc = dr.GetString(dr.GetOrdinal("ana_desc1")).Trim() + " " + dr.GetString(dr.GetOrdinal("ana_desc2")).Trim();
                            ia.desc = ia.desc.Trim();
                        }
                        dr.Close();
                    }

                    // se non trova, esce con errore
                    if (string.IsNullOrWhiteSpace(ia.codice))
                        throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);

                    // legge i magazzini
                    cmd.CommandText = "SELECT * FROM admin.depositi WHERE dep_codice > 0 AND dep_noweb_query = 0";
                    // Lists the warehouses that take part in web queries. Warehouse code 0 and
                    // warehouses flagged dep_noweb_query are left out, and their figures are
                    // ignored in every merge below.
                    dr = cmd.ExecuteReader();

                    // legge tutto
                    while (dr.Read())
                    {
                        // legge il record
                        DepositiDb dep = new DepositiDb();
                        // Each row gets a fresh DepositiDb, which is initialized and then read
                        // from the current row, leaving out the fields that GetJoinExcludeFields
                        // returns.
                        DbUtils.Initialize(ref dep);
                        DbUtils.SqlRead(ref dr, ref dep, DepositiDb.GetJoinExcludeFields());

                        // crea il record di stampa
                        InterrogaArtInfo artinfo = new InterrogaArtInfo
                        {
                            dep_cod = dep.dep_codice,
                            dep_desc = dep.dep_desc
                        };

                        // The list is created only when the first warehouse row arrives. With no
                        // warehouses it stays null, and the null test after the loop then skips
                        // every per-warehouse query.
                        if (ia.dep_list == null)
                            ia.dep_list = new List<InterrogaArtInfo>();

                        // li aggiunge alla lista
                        ia.dep_list.Add(artinfo);
                    }
                    // This reader must be closed before the stock query reuses the command.
                    dr.Close();

                    // se ha elementi aggiunge il resto
                    if (ia.dep_list != null)
                    {
                        // legge le giacenze
                        cmd.CommandText = "SELECT aco_dep, aco_codice, SUM(aco_esist_attuale) AS aco_esist_attuale, SUM(aco_qta_ord_cli) AS aco_qta_ord_cli, SUM(aco_qta_ord_for) AS aco_qta_ord_for " +
                            "FROM " + ArtCounterDb.GetTableName() + " WHERE aco_codice = ? AND aco_anno = ?" + "GROUP BY aco_dep, aco_codice";
                        // The stock counters are adapted by QueryAdapt, and so is the first
                        // lookup. The assortment, minimum-stock and movement queries below are
                        // sent as written.
                        cmd.CommandText = DbUtils.QueryAdapt(cmd.CommandText);
                        cmd.Parameters.Clear();
                        // Stock, minimum stock, assortment and movement lookups below bind ia.codice,
                        // the article code found above. This way an article found through its
                        // barcode is matched as well.
                        cmd.Parameters.Add("@codice", OdbcType.Char).Value = ia.codice;
                        // Stock counters are kept per year, so only the rows for the year in the
                        // company options are summed.
                        cmd.Parameters.Add("@anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
                        dr = cmd.ExecuteReader();

                        // legge tutto
                        while (dr.Read())
                        {
                            // trova con quel magazzino e aggiunge
                            Int32 codDep = dr.GetInt32(dr.GetOrdinal("aco_dep"));

                            // scorre fino a trovare quella giusta, se la trova aggiunge la quantita
                            foreach (InterrogaArtInfo item in ia.dep_list)
                            {
                                // Warehouses are matched by code with a linear scan. GROUP BY
                                // returns at most one row per warehouse, and break stops at the
                                // first match.
                                if (item.dep_cod == codDep)
                                {
                                    // The sums are added to the values the entry already holds.
                                    item.esistenza += dr.GetDouble(dr.GetOrdinal("aco_esist_attuale"));
                                    item.qta_ord_cli += dr.GetDouble(dr.GetOrdinal("aco_qta_ord_cli"));
                                    item.qta_ord_for += dr.GetDouble(dr.GetOrdinal("aco_qta_ord_for"));
                                    break;
                                }
                            }
                        }
                        // Closing the reader before the next query reuses the command.
                        dr.Close();

                        // legge gli assortimenti
                        cmd.CommandText = "SELECT ass_dep, ass_esc " +
                            "FROM admin.assortim WHERE ass_codice = ? AND ass_esc <> 0";
                        // Only the article code is bound here, because this query has a single
                        // placeholder.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Char).Value = ia.codice;
                        // Only rows with ass_esc different from zero are returned, and each marks
                        // a warehouse where the article is excluded.
                        dr = cmd.ExecuteReader();

                        // legge tutto
                        while (dr.Read())
                        {
                            // trova con quel magazzino
                            Int32 codDep = dr.GetInt32(dr.GetOrdinal("ass_dep"));

                            // scorre fino a trovare quella giusta, se la trova la esclude dall'assortimento
                            foreach (InterrogaArtInfo item in ia.dep_list)
                            {
                                // Warehouses with no matching row keep the assortimento value that
                                // the new InterrogaArtInfo starts with.
                                if (item.dep_cod == codDep)
                                {
                                    // The article is marked as not in the assortment of this
                                    // warehouse.
                                    item.assortimento = false;
                                    break;
                                }
                            }
                        }
                        // Closing the reader before the minimum-stock query reuses the command.
                        dr.Close();

                        // legge le scorte minime
                        cmd.CommandText = "SELECT ubi_dep, ubi_art, SUM(ubi_scorta_min) AS scorta_min " +
                            "FROM admin.artubica " +
                            "WHERE ubi_art = ? " +
                            "GROUP BY ubi_dep, ubi_art";
                        // The minimum-stock query has one placeholder, the article code.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Char).Value = ia.codice;
                        // Each warehouse row holds ubi_scorta_min summed over all locations of the
                        // article in that warehouse.
                        dr = cmd.ExecuteReader();

                        // legge tutto
                        while (dr.Read())
                        {
                            // trova con quel magazzino e aggiunge
                            Int32 codDep = dr.GetInt32(dr.GetOrdinal("ubi_dep"));

                            // scorre fino a trovare quella giusta, se la trova aggiunge la quantita
                            foreach (InterrogaArtInfo item in ia.dep_list)
                            {
                                if (item.dep_cod == codDep)
                                {
                                    // Feeds the difference computed at the end.
                                    item.scorta_min += dr.GetDouble(dr.GetOrdinal("scorta_min"));
                                    break;
                                }
                            }
                        }
                        // Closing the reader before the movements query reuses the command.
                        dr.Close();

                        // legge il venduto
                        cmd.CommandText = "SELECT mov_dep, mov_codice, " +
                            "SUM((mov_quantita * mov_coef_mol * (cau_qvenduta_1 - cau_qvenduta_2)) " +
                            "- " +
                            "(mov_quantita * mov_coef_mol * (cau_qresa_cli_1 - cau_qresa_cli_2))) AS qta_venduta, " +
                            "SUM(mov_quantita * mov_coef_mol * cau_esistenza_1) AS qta_caricata, " +
                            "SUM(mov_quantita * mov_coef_mol * cau_esistenza_2) AS qta_scaricata " +
                            "FROM admin.storico1 INNER JOIN admin.caumaga1 ON mov_cau = cau_codice " +
                            "WHERE mov_codice = ? AND (mov_data >= ? AND mov_data <= ?) " +
                            "GROUP BY mov_dep, mov_codice";

                        // The three parameters are added in placeholder order: code, start date,
                        // stop date. Both dates are inclusive bounds on mov_data.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@codice", OdbcType.Char).Value = ia.codice;
                        // The dates come straight from the route values.
                        cmd.Parameters.Add("@d_start", OdbcType.DateTime).Value = start;
                        cmd.Parameters.Add("@d_stop", OdbcType.DateTime).Value = stop;
                        // Each movement is weighted by its reason code flags. For example,
                        // quantity 10 with mov_coef_mol 1 under a reason with cau_qvenduta_1 = 1
                        // and no return flags adds 10 to qta_venduta. A customer return flagged
                        // cau_qresa_cli_1 = 1 subtracts 10.
                        dr = cmd.ExecuteReader();

                        // legge tutto
                        while (dr.Read())
                        {
                            // trova con quel magazzino e aggiunge
                            Int32 codDep = dr.GetInt32(dr.GetOrdinal("mov_dep"));

                            // scorre fino a trovare quella giusta, se la trova aggiunge la quantita
                            foreach (InterrogaArtInfo item in ia.dep_list)
                            {
                                if (item.dep_cod == codDep)
                                {
                                    // Sold, loaded and unloaded quantities are added to the
                                    // matching warehouse entry. Warehouses with no movements keep
                                    // their starting values.
                                    item.qta_venduta += dr.GetDouble(dr.GetOrdinal("qta_venduta"));
                                    item.qta_caricata += dr.GetDouble(dr.GetOrdinal("qta_caricata"));
                                    item.qta_scaricata += dr.GetDouble(dr.GetOrdinal("qta_scaricata"));
                                    break;
                                }
                            }
                        }
                        // Closing the last reader before the command is disposed.
                        dr.Close();

                        // libera risorse
                        cmd.Dispose();

                        // calcoliamo le differenze
                        foreach (InterrogaArtInfo item in ia.dep_list)
                        {
                            // Stock minus minimum stock, worked out after every merge. For
                            // example, esistenza 12 and scorta_min 5 give 7, and esistenza 3 gives
                            // -2.
                            item.differenza = item.esistenza - item.scorta_min;
                        }
                    }

                    // chiude connessione
                    cnn.Close();

                    // rilascia le risorse
                    cnn.Dispose();
                }

                // The list is checked again just before the single article is added.
                if (jsonData.Data == null)
                    jsonData.Data = new List<InterrogaArt>();

                // aggiunge il record
                jsonData.Data.Add(ia);

                // aggiorna contatori globali
                jsonData.RecordsTotal++;

                // restituisce il tutto
                return jsonData;
            }
            // === gestione condivisa delle eccezioni ============================
            #region CATCH
            catch (RsaException e)
            {
                // Covers the not-found case thrown above, among other RsaExceptions. The error
                // code, message and stack are copied into the body, and the status is still 500.
                RsaResponse errorObj = new RsaResponse
                    (
                        ExceptionsType.RSA_EXCEPTION,
                        err: e.GetError(),
                        msg: e.Message,
                        stack: e.GetStackTrace()
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errorObj);
            }
            catch (OdbcException e)
            {
                // The native database error is taken from the first ODBC error, or left at 0 when
                // the collection is empty.
                Int32 nativeErr = 0;
                if (e.Errors.Count > 0)
                    nativeErr = e.Errors[0].NativeError;

                // The native code, message and stack trace of the ODBC error are sent in the
                // response body.
                RsaResponse errorObj = new RsaResponse
                    (
                        ExceptionsType.ODBC_EXCEPTION,
                        err: nativeErr,
                        msg: e.Message,
                        stack: e.StackTrace
                    );
                // ODBC failures are reported with status 500, the same as the other cases.
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errorObj);
            }
            // HttpResponseException viene rilasciata da altri controller 
            // quindi loggiamo e rilanciamo.
            catch (HttpResponseException e)
            {
                // An HttpResponseException is logged and then rethrown unchanged, so the response
                // it already carries reaches the client as it is.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " +
                    e.GetType().FullName + ": " + e.Message + "\n" + e.StackTrace + "\n\n");
                throw;
            }
            // === gestione eccezioni generica 
            catch (Exception e)
            {
                // Any other exception is reported with error code 0, its message and its stack
                // trace.
                RsaResponse errorObj = new RsaResponse
                    (
                        ExceptionsType.GENERIC_EXCEPTION,
                        err: 0,
                        msg: e.Message,
                        stack: e.StackTrace
                    );
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, errorObj);
            }
            #endregion
        }

    }
}
