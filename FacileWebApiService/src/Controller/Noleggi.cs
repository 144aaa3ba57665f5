/*
 * Builds the list of rental resources (rows of admin.risorse with ris_tipo = 0) for a GET endpoint
 * and works out an availability label, a position and the last customer for each one. Noleggi is
 * the row shape. NoleggiController.Get opens one ODBC connection and first reads every resource
 * into a FacileJson. It then queries admin.risnolo for that resource's rental with the highest
 * nol_stop and admin.risstato for today's status, and when the resource is booked it also queries
 * admin.rispren for the booking customer. A single command object serves every query, so each
 * reader is closed before the next ExecuteReader, and failures become HttpResponseException
 * objects carrying an RsaResponse.
 */
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller
{
    /// <summary>
    /// One output row per resource. The first query fills most fields, while rno_disponibilita,
    /// rno_posizione, rno_ult_cli and the rno_ult_cno_* fields are set by the per-resource queries
    /// in NoleggiController.Get.
    /// </summary>
    public class Noleggi
    {
        public int    rno_codice           { get; set; }
        public string rno_status           { get; set; }
        public string rno_tpr              { get; set; }
        public string rno_mar              { get; set; }
        public string rno_desc             { get; set; }
        public string rno_matricola        { get; set; }
        public string rno_tipologia        { get; set; }
        public string rno_identificativo   { get; set; }
        public string rno_disponibilita    { get; set; }
        public string rno_posizione        { get; set; }
        public string rno_ult_cli          { get; set; }
        public double rno_contaore         { get; set; }
        public double rno_valore           { get; set; }
        public int    rno_anno             { get; set; }
        public int    rno_ult_cno_codice   { get; set; }
        public int    rno_ult_cno_anno     { get; set; }
        public Int16  rno_stato            { get; set; }
        public string rno_dep              { get; set; }

        /// <summary>
        /// Runs the new instance through DbUtils.Initialize before Get fills it, so any field Get
        /// never sets keeps the value it has after this call. The local copy is needed because
        /// `this` cannot be passed by ref inside a class.
        /// </summary>
        public Noleggi()
        {
            Noleggi self = this;
            DbUtils.Initialize(ref self, false);
        }
    }

    /// <summary>
    /// Elenco dei noleggi
    /// </summary>
    public class NoleggiController : RsaApiController
    {


        /// <summary>
        /// Allows calls from any origin with any header, for the listed verbs.
        /// </summary>
        [EnableCors(origins: "*", headers: "*", methods: "GET,POST,PUT,DELETE")]
        public FacileJson<Noleggi> Get()
        {

            try
            {
                // Uses connection string index 0, and the using block disposes the connection even
                // when an exception leaves the method.
                using (var uCon = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    uCon.Open();

                    // This one command runs every query in the method, so its parameters are
                    // cleared and its previous reader is closed before each new query.
                    var cmd = new OdbcCommand
                    {
                        Connection = uCon
                    };

                    // Data stays null until the first row arrives and RecordsTotal counts the
                    // rows. With no matching resources the response has null Data and the
                    // per-resource phase is skipped.
                    FacileJson<Noleggi> no = new FacileJson<Noleggi>();

                    // The joined descriptions are wrapped in COALESCE so a resource with no brand,
                    // product type or deposit yields '' and the GetString calls below do not meet
                    // DBNull. The ris_* string columns are read with no null check.
                    cmd.CommandText = "SELECT ris_codice, ris_locked, ris_stato, ris_serial, ris_cod_ident, ris_tipologia, ris_desc, COALESCE(mar_desc,'') AS mar_desc, COALESCE(tpr_desc,'') AS tpr_desc, COALESCE(dep_desc,'') AS dep_desc, ris_immatricolazione, ris_counter_0, ris_valore " +
                                        "FROM admin.risorse " +
                                        "LEFT JOIN admin.marchi ON ris_mar = mar_codice " +
                                        "LEFT JOIN admin.tipipro ON ris_tpr = tpr_codice " +
                                        "LEFT JOIN admin.depositi ON ris_dep = dep_codice " +
                                        "WHERE ris_tipo = 0 ORDER BY ris_codice ";

                    OdbcDataReader reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        Noleggi row = new Noleggi();

                        //rno_codice
                        row.rno_codice = reader.GetInt32(reader.GetOrdinal("ris_codice"));

                        //rno_status
                        if (reader.GetBoolean(reader.GetOrdinal("ris_locked")))
                        {
                            // A locked resource (ris_locked true) is reported as "SI", otherwise
                            // "NO".
                            row.rno_status = "SI";
                        } 
                        else
                        {
                            row.rno_status = "NO";
                        }

                        //rno_tpr
                        row.rno_tpr = reader.GetString(reader.GetOrdinal("tpr_desc")).Trim();

                        //rno_mar
                        row.rno_mar = reader.GetString(reader.GetOrdinal("mar_desc")).Trim();

                        //rno_desc
                        row.rno_desc = reader.GetString(reader.GetOrdinal("ris_desc")).Trim();

                        //rno_matricola
                        row.rno_matricola = reader.GetString(reader.GetOrdinal("ris_serial")).Trim();

                        //rno_dep
                        row.rno_dep = reader.GetString(reader.GetOrdinal("dep_desc")).Trim();

                        //rno_stato
                        row.rno_stato = reader.GetInt16(reader.GetOrdinal("ris_stato"));

                        //rno_contaore
                        row.rno_contaore = reader.GetDouble(reader.GetOrdinal("ris_counter_0"));

                        //rno_valore
                        row.rno_valore = reader.GetDouble(reader.GetOrdinal("ris_valore"));

                        //rno_anno
                        if (!reader.IsDBNull(reader.GetOrdinal("ris_immatricolazione")))
                        {
                            // Only the year of the registration date is kept. When the column is
                            // NULL, rno_anno is not assigned here.
                            DateTime date = reader.GetDateTime(reader.GetOrdinal("ris_immatricolazione"));
                            row.rno_anno = date.Year;
                        }

                        //rno_tipologia
                        Int16 tpo = reader.GetInt16(reader.GetOrdinal("ris_tipologia"));

                        // Maps the ris_tipologia code to a label: 0 gives "MEZZO", 1 gives
                        // "ACCESSORIO", and any other value, for example 2, gives the
                        // "***SCONOSCIUTO***" marker.
                        switch (tpo)
                        {
                            case 0:
                                row.rno_tipologia = "MEZZO";
                                break;
                            case 1:
                                row.rno_tipologia = "ACCESSORIO";
                                break;
                            default:
                                row.rno_tipologia = "***SCONOSCIUTO***";
                                break;
                        }

                        //rno_identificativo
                        row.rno_identificativo = reader.GetString(reader.GetOrdinal("ris_cod_ident")).Trim();
                        
                        // The list is created lazily on the first row, which is why Data is null
                        // when the query returns nothing.
                        if (no.Data == null)
                            no.Data = new List<Noleggi>();

                        no.Data.Add(row);
                        no.RecordsTotal++;
                    }

                    // The reader has to be closed before the loop below reuses cmd for further
                    // queries.
                    reader.Close();

                    // Second pass: one to three extra queries per resource decide availability and
                    // position.
                    if (no.Data != null)
                    {
                        foreach (Noleggi item in no.Data)
                        {
                            // contratto ends true when no risnolo row exists or when the latest
                            // row has a nonzero nol_n_ddt_in or a non-null nol_d_ddt_in. It ends
                            // false only when a row exists with both unset, and a false value
                            // makes the resource count as still out on rental.
                            Boolean contratto = true;
                            string cliente = "";
                            string pos_cl = "";
                            DateTime? prev_rientro = null;

                            // TOP 1 with ORDER BY nol_stop DESC keeps only the row with the
                            // highest nol_stop for this resource, so the read loop below runs at
                            // most once.
                            cmd.CommandText = "SELECT TOP 1 nol_cno, nol_anno, nol_n_ddt_in, nol_d_ddt_in, nol_stop, nol_cli, nol_dst, cli_desc, cli_indirizzo, cli_citta, dst_desc, dst_indirizzo, dst_citta " +
                                            "FROM admin.risnolo " +
                                            "LEFT JOIN admin.clienti1 ON nol_cli = cli_codice " +
                                            "LEFT JOIN admin.destina1 ON nol_dst = dst_codice " +
                                            "WHERE nol_tipo_ris = 0 AND nol_cod_ris = ? ORDER BY nol_stop DESC";
                            cmd.CommandText = DbUtils.QueryAdapt(cmd.CommandText);

                            // With ODBC the ? markers are bound by position, so "@cod" is only a
                            // label. Clearing removes the parameters of the previous query.
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("@cod", OdbcType.Int).Value = item.rno_codice;

                            reader = cmd.ExecuteReader();

                            while (reader.Read())
                            {
                                // The return-document date is reset for each row read.
                                DateTime? d_ddt_in = null;
                                contratto = false;

                                int n_ddt_in = reader.GetInt32(reader.GetOrdinal("nol_n_ddt_in"));
                                if (!reader.IsDBNull(reader.GetOrdinal("nol_d_ddt_in")))
                                {
                                    d_ddt_in = reader.GetDateTime(reader.GetOrdinal("nol_d_ddt_in"));
                                }

                                if (!reader.IsDBNull(reader.GetOrdinal("nol_stop")))
                                {
                                    prev_rientro = reader.GetDateTime(reader.GetOrdinal("nol_stop"));
                                }

                                // cliente holds the customer description of this rental. It is
                                // copied to rno_ult_cli at the end whatever the availability turns
                                // out to be, and stays "" when no rental row exists.
                                cliente = reader.IsDBNull(reader.GetOrdinal("cli_desc")) ? "" : reader.GetString(reader.GetOrdinal("cli_desc")).Trim();

                                // These are read without null checks, and they stay unchanged when
                                // the resource has no rental row.
                                item.rno_ult_cno_codice = reader.GetInt32(reader.GetOrdinal("nol_cno"));
                                item.rno_ult_cno_anno = reader.GetInt32(reader.GetOrdinal("nol_anno"));

                                // For example nol_n_ddt_in 0 with a NULL nol_d_ddt_in leaves
                                // contratto false, while nol_n_ddt_in 15 or any date sets it back
                                // to true.
                                if(n_ddt_in != 0 || d_ddt_in != null)
                                {
                                    contratto = true;
                                }

                                // When a destination is set, the position is built from the
                                // destination, with non-blank parts joined by " - ". For example
                                // description "A", address "B" and city "C" give "A - B - C", and
                                // a blank address gives "A - C".
                                if(reader.GetInt32(reader.GetOrdinal("nol_dst")) != 0)
                                {
                                    String dst_desc = "";
                                    String dst_indirizzo = "";
                                    String dst_citta = "";

                                    if(!reader.IsDBNull(reader.GetOrdinal("dst_desc")))
                                    {
                                        dst_desc = reader.GetString(reader.GetOrdinal("dst_desc")).Trim();
                                    }

                                    if(!reader.IsDBNull(reader.GetOrdinal("dst_indirizzo")))
                                    {
                                        dst_indirizzo = reader.GetString(reader.GetOrdinal("dst_indirizzo")).Trim();
                                    }

                                    if (!reader.IsDBNull(reader.GetOrdinal("dst_citta")))
                                    {
                                        dst_citta = reader.GetString(reader.GetOrdinal("dst_citta")).Trim();
                                    }

                                    pos_cl = dst_desc;

                                    if(!String.IsNullOrWhiteSpace(dst_indirizzo))
                                    {
                                        pos_cl += " - ";
                                        pos_cl += dst_indirizzo;
                                    }

                                    if(!String.IsNullOrWhiteSpace(dst_citta))
                                    {
                                        pos_cl += " - ";
                                        pos_cl += dst_citta;
                                    }    
                                }
                                else
                                {
                                    // Without a destination, the position is built from the
                                    // customer's address and city only. cli_desc is not part of
                                    // it.
                                    String cli_indirizzo = "";
                                    String cli_citta = "";

                                    if (!reader.IsDBNull(reader.GetOrdinal("cli_indirizzo")))
                                    {
                                        cli_indirizzo = reader.GetString(reader.GetOrdinal("cli_indirizzo")).Trim();
                                    }

                                    if (!reader.IsDBNull(reader.GetOrdinal("cli_citta")))
                                    {
                                        cli_citta = reader.GetString(reader.GetOrdinal("cli_citta")).Trim();
                                    }

                                    // pos_cl starts empty here, so each present part is prefixed
                                    // with " - ". Address "B" and city "C" give " - B - C".
                                    pos_cl = "";

                                    if (!String.IsNullOrWhiteSpace(cli_indirizzo))
                                    {
                                        pos_cl += " - ";
                                        pos_cl += cli_indirizzo;
                                    }

                                    if (!String.IsNullOrWhiteSpace(cli_citta))
                                    {
                                        pos_cl += " - ";
                                        pos_cl += cli_citta;
                                    }
                                }
                            }

                            // Closed before cmd is reused for the risstato query.
                            reader.Close();

                            // trovato records whether admin.risstato has a row for this resource
                            // dated today, and it decides whether the fallback block after the
                            // loop runs.
                            Boolean trovato = false;

                            // The date parameter is today's date from the server's local clock,
                            // with the time part removed.
                            cmd.CommandText = DbUtils.QueryAdapt("SELECT TOP 1 * FROM admin.risstato WHERE rst_tipo = 0 AND rst_codice = ? AND rst_data = ?");
                           
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("@cod", OdbcType.Int).Value = item.rno_codice;
                            cmd.Parameters.Add("@data", OdbcType.Date).Value = DateTime.Now.Date;

                            reader = cmd.ExecuteReader();

                            while(reader.Read())
                            {
                                short tsta = 0;
                                int tcod = 0;
                                bool parziale = false;

                                trovato = true;

                                // Both whole-day columns nonzero means one status and code cover
                                // the whole day. Otherwise the per-slot columns are scanned and
                                // the result is flagged as partial.
                                if (reader.GetInt16(reader.GetOrdinal("rst_stato_all")) != 0 && reader.GetInt32(reader.GetOrdinal("rst_cod_all")) != 0)
                                {
                                    tsta = reader.GetInt16(reader.GetOrdinal("rst_stato_all"));
                                    tcod = reader.GetInt32(reader.GetOrdinal("rst_cod_all"));
                                }
                                else
                                {
                                    parziale = true;

                                    // The slot columns are reached by adding i to the ordinal of
                                    // the _00 column, so rst_stato_xx and rst_cod_xx must each
                                    // follow one another in the column order of SELECT *.
                                    int it_00 = reader.GetOrdinal("rst_cod_00");
                                    int ista_00 = reader.GetOrdinal("rst_stato_00");

                                    // Every nonzero slot overwrites tsta and tcod, so the last
                                    // nonzero slot wins. For example, state 1 in slot 10 and state
                                    // 2 in slot 40 give tsta 2 with slot 40's code. With no
                                    // nonzero slot, tsta stays 0 and parziale is true.
                                    for (int i = 0; i < 96; i++)
                                    {
                                        if (reader.GetInt16(ista_00 + i) != 0)
                                        {
                                            tsta = reader.GetInt16(ista_00 + i);
                                            tcod = reader.GetInt32(it_00 + i);
                                            continue;
                                        }
                                    }
                                }


                                // No status today and no open rental: availability comes from
                                // ris_stato, with 1 giving "DA MANUTENERE", 2 giving
                                // "MANUTENZIONE" and anything else giving "SI". rno_posizione is
                                // not set on this path.
                                if(tsta == 0 & contratto)
                                {
                                    switch (item.rno_stato)
                                    {
                                        case 1:
                                            item.rno_disponibilita = "DA MANUTENERE";
                                            break;
                                        case 2:
                                            item.rno_disponibilita = "MANUTENZIONE";
                                            break;
                                        default:
                                            item.rno_disponibilita = "SI";
                                            break;
                                    }
                                } else
                                {
                                    // Status 1 with no open rental means a booking. The risstato
                                    // reader is closed so cmd can look up the booking customer in
                                    // admin.rispren using the code found above.
                                    if(tsta == 1 && contratto)
                                    {
                                        reader.Close();

                                        cmd.CommandText = "SELECT TOP 1 COALESCE(cli_desc,'') AS cli_desc " +
                                                          "FROM admin.rispren " +
                                                          "LEFT JOIN admin.clienti1 ON rpn_cli = cli_codice " +
                                                          "WHERE rpr_codice = ?";
                                        cmd.CommandText = DbUtils.QueryAdapt(cmd.CommandText);

                                        cmd.Parameters.Clear();
                                        cmd.Parameters.Add("@cod", OdbcType.Int).Value = tcod;

                                        reader = cmd.ExecuteReader();

                                        while (reader.Read())
                                        {
                                            // A booking found through the slot scan is labelled
                                            // partial. If rispren has no row for the code, neither
                                            // availability nor position is set here.
                                            if(parziale)
                                            {
                                                item.rno_disponibilita = "PARZIALMENTE PREN.";
                                            }
                                            else
                                            {
                                                item.rno_disponibilita = "PRENOTATA";
                                            }     
                                            item.rno_posizione = reader.GetString(reader.GetOrdinal("cli_desc")).Trim();
                                        }

                                        // Leaves the risstato loop, whose reader was already
                                        // closed and replaced by the rispren reader. That reader
                                        // is closed after the loop.
                                        break;
                                    }
                                    else
                                    {
                                        // Reached for any status other than 0 or 1, or for status
                                        // 0 or 1 while a rental is open. For example tsta 0 from
                                        // the slot scan with contratto false gives "PARZIALMENTE
                                        // NOL.". The break leaves the risstato loop, and
                                        // rno_posizione is not set on this path.
                                        if(parziale)
                                        {
                                            item.rno_disponibilita = "PARZIALMENTE NOL.";
                                            break;
                                        }
                                        else
                                        {
                                            item.rno_disponibilita = "NOLEGGIATA";
                                            break;
                                        }                                      
                                    }
                                }
                            }

                            // Closes whichever reader is current: the risstato one or, after a
                            // booking lookup, the rispren one.
                            reader.Close();

                            // With no status row for today, availability falls back to the rental
                            // data read earlier.
                            if(!trovato)
                            {
                                if(contratto)
                                {
                                    switch (item.rno_stato)
                                    {
                                        case 1:
                                            item.rno_disponibilita = "DA MANUTENERE";
                                            break;
                                        case 2:
                                            item.rno_disponibilita = "MANUTENZIONE";
                                            break;
                                        default:
                                            item.rno_disponibilita = "SI";
                                            break;
                                    }
                                    // A resource that is not out on rental is placed at its
                                    // deposit description, which is '' when it has no deposit.
                                    item.rno_posizione = item.rno_dep;
                                }
                                else
                                {
                                    // An open rental places the resource at the destination or
                                    // customer address built above.
                                    item.rno_posizione = pos_cl;

                                    if (prev_rientro != null)
                                    {
                                        // The full current time is compared with nol_stop. A
                                        // nol_stop of midnight today checked at 10:00 gives
                                        // "MANCATO RIENTRO", while any later nol_stop, or none at
                                        // all, gives "NOLEGGIATA".
                                        DateTime date = DateTime.Now;

                                        if (date <= prev_rientro)
                                        {
                                            item.rno_disponibilita = "NOLEGGIATA";
                                        } 
                                        else
                                        {
                                            item.rno_disponibilita = "MANCATO RIENTRO";
                                        }
                                    }
                                    else
                                    {
                                        item.rno_disponibilita = "NOLEGGIATA";
                                    }
                                }                             
                            }

                            // Set for every resource on every path, and it is "" when the resource
                            // has no rental row.
                            item.rno_ult_cli = cliente;                         
                        }
                    }

                    uCon.Close();
                    // Returned after every resource has been processed.
                    return no;
                }
            }
            catch (RsaException ex)
            {
                // Application errors are returned as HTTP 500 with the error code, message and
                // stack trace from the RsaException.
                var RsaResp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace(), null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, RsaResp);
            }
            catch (OdbcException ex)
            {
                // The native code of the first ODBC error is reported, or 0 when the exception
                // carries no error records.
                int iEx = 0;
                if (ex.Errors.Count > 0)
                    iEx = ex.Errors[0].NativeError;

                var RsaResp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, iEx, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, RsaResp);
            }
            catch (HttpResponseException httpEx)
            {
                // An HttpResponseException raised inside the try is logged and rethrown unchanged,
                // so its own status survives. This catch has to precede catch (Exception), because
                // C# rejects a specific catch placed after a more general one.
                Serilog.Log.Error("Generata HttpResponseException non gestita : " + httpEx.GetType().FullName + ": " + httpEx.Message + "\n" + httpEx.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception becomes HTTP 500 with code 0.
                var RsaResp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace, null, null, null);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, RsaResp);
            }
        }
    }
}
