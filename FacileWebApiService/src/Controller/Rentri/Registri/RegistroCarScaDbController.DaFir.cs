/*
 * Creates a movement in a register from a FIR record and links the FIR back to it, or assigns
 * progressive numbers to a register's movements. Each endpoint runs a setup check and validates
 * its input. It then opens one ODBC connection and reuses a single OdbcCommand for every lookup,
 * read and write in that request. In the two FIR endpoints, a tax code on the FIR is compared with
 * the configured RentriCertIssuer to decide whether a row is written. If so, the next code is
 * computed as MAX+1 for the register and year, fields are copied from the FIR, the row is
 * inserted, and the FIR is updated with the row's year and code. All three endpoints map
 * exceptions the same way: database and RSA errors become 500 responses carrying an RsaResponse,
 * while HTTP exceptions pass through.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using FacileWebApiService.Models;
using FacileWebApiService.Models.Rentri;
using FacileWebApiService.Models.Rentri.Anagrafiche;
using FacileWebApiService.Models.Rentri.Fir;
using FacileWebApiService.Models.Rentri.Registri;
using FacileWebApiService.ViewModel;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Web;
using System.Web.Http;
using System.Web.Http.Cors;

namespace FacileWebApiService.Controller.Rentri.Registri
{
    public partial class RegistroCarScaDbController : RsaApiController
    {
        /// <summary>
        /// Builds a register movement from a paper FIR identified by codice. The response always
        /// holds that one FIR, whether or not a row was written; when neither role matches, the FIR
        /// comes back without any write.
        /// </summary>
        [HttpPost]
        [Route("api/rentri/registri/movimento-da-fir/{codice}/{registro}")]
        public FacileJson<FirCartaceoDb> MovimentiDaFirEmessi(int codice, string registro = "")
        {
            // Runs before validation and outside the try block, so anything it throws is not
            // reshaped by the catch clauses below.
            DbUtils.RentriSetupCheck(Request);

            // Thrown outside the try, so these 400 responses reach the caller directly and skip
            // the logging in the HttpResponseException clause.
            if (string.IsNullOrWhiteSpace(registro))
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value  - registro");
            }

            // Only zero counts as missing; negative codes pass and fall through to the FIR lookup.
            if (codice == 0)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value - codice");
            }
            try
            {
                // One connection and one command serve the register lookup, the FIR lookup, the
                // MAX query, the causal lookup and both writes, in that order.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();
                    var cmd = new OdbcCommand() { Connection = conn };

                    // Inizio verifiche 

                    RegistriDb reg = new RegistriDb();
                    // The register is looked up by its trimmed name and filled through ref. Here
                    // it serves only as an existence check, and its absence yields a 404.
                    if (!RegistriDb.Search(ref cmd, registro.Trim(), ref reg))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "REGISTRO non trovato");
                    }

                    FirCartaceoDb fir = new FirCartaceoDb();
                    // Fills fir through ref. A false return becomes a 404 before any role test or
                    // write.
                    if (!FirCartaceoDb.Search(ref cmd, codice, ref fir, true))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "FIR non trovato");
                    }

                    // The emission date becomes both rcs_data and the start of transport. It is
                    // thrown as RsaException, so the client sees a 500 with an RsaResponse rather
                    // than a 400.
                    if (!fir.fir_data_emissione.HasValue)
                    {
                        throw new RsaException(
                            RsaException.InvalidDataEmissioneMsg,
                            RsaException.InvalidDataEmissioneErr);
                    }

                    // Role test by ordinal, case-insensitive comparison. string.Compare treats two
                    // nulls as equal, so a null code with a null option also counts as a match.
                    bool cedente = string.Compare(fir.dst_codfis, DbUtils.GetStartupOptions().RentriCertIssuer, StringComparison.OrdinalIgnoreCase) == 0;
                    bool trasportatore = string.Compare(fir.vet_codfis, DbUtils.GetStartupOptions().RentriCertIssuer, StringComparison.OrdinalIgnoreCase) == 0;

                    // When both codes match, this branch wins: the row gets causal 3 and the
                    // transporter branch (causal 9) is not taken.
                    if (cedente)
                    {
                        // in caso di cedente nn interessa avere le info sul trasporto
                        trasportatore = false;
                    }

                    FacileJson<FirCartaceoDb> retVal = new FacileJson<FirCartaceoDb>();

                    // With no matching role, nothing is written, and the untouched FIR is returned
                    // below.
                    if (trasportatore || cedente)
                    {
                        RegistroCarScaDb row = new RegistroCarScaDb();
                        cmd.Parameters.Clear();
                        // Next code per register and year. COALESCE turns an empty register into
                        // 0, so the first row gets 1; an existing maximum of 41 gives 42.
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(rcs_codice),0) AS codice FROM admin.regcarsca WHERE rcs_registro = ?"
                            + " AND rcs_anno = ?");
                        cmd.Parameters.Add("@registro", OdbcType.VarChar).Value = registro.Trim();
                        cmd.Parameters.Add("@anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
                        var reader = cmd.ExecuteReader();
                        // MAX without GROUP BY returns exactly one row, so this body runs once and
                        // also sets the row's year and register.
                        while (reader.Read())
                        {
                            row.rcs_anno = DbUtils.GetImpoOptions().dit_anno;
                            row.rcs_codice = 1 + reader.GetInt32(reader.GetOrdinal("codice"));
                            row.rcs_registro = registro.Trim();
                        }
                        // The reader must be closed before the same command is reused for the
                        // causal search and the writes.
                        reader.Close();

                        row.rcs_data = fir.fir_data_emissione.Value;
                        object extra;
                        if (cedente)
                        {
                            CausaliOperazioniDb causalePrelievo = new CausaliOperazioniDb();
                            // The causal record with id 3 is used on the cedente path, and the
                            // error text names that id.
                            if (!CausaliOperazioniDb.Search(ref cmd, 3, ref causalePrelievo))
                            {
                                throw CreateHttpResponseException(HttpStatusCode.NotFound,
                                    "Causale Operazione (3 - T*) non trovato");
                            }

                            // rcs_cop takes the causal's cop_id, which the destination block
                            // further down compares with 9.
                            row.rcs_cop = causalePrelievo.cop_id;
                            row.cop_code = causalePrelievo.cop_code;
                            row.cop_name = causalePrelievo.cop_name;
                        }
                        else
                        {
                            // Transporter path: the causal record with id 9 is required, otherwise
                            // the request returns 404.
                            CausaliOperazioniDb causaleTrasporto = new CausaliOperazioniDb();
                            if (!CausaliOperazioniDb.Search(ref cmd, 9, ref causaleTrasporto))
                            {
                                throw CreateHttpResponseException(HttpStatusCode.NotFound,
                                    "Causale Operazione (9 - T*aT) non trovato");
                            }
                            row.rcs_cop = causaleTrasporto.cop_id;
                            row.cop_code = causaleTrasporto.cop_code;
                            row.cop_name = causaleTrasporto.cop_name;
                        }

                        // Waste code, production and physical state are copied as ids together
                        // with their code and name, so the inserted row carries the display values
                        // too.
                        row.rcs_eer = fir.fir_eer;
                        row.eer_code = fir.eer_code;
                        row.eer_name = fir.eer_name;
                        row.rcs_desc_eer = fir.fir_desc_eer;
                        row.rcs_prv = fir.fir_prv;
                        row.prv_code = fir.prv_code;
                        row.prv_name = fir.prv_name;
                        row.rcs_stf = fir.fir_stf;
                        row.stf_code = fir.stf_code;
                        row.stf_name = fir.stf_name;

                        // An accepted quantity of 0 is treated as unset. For example, accepted 0
                        // and declared 1200 store 1200, while accepted 1180 stores 1180.
                        if (fir.fir_quantita_accettata != 0)
                        {
                            row.rcs_quantita = fir.fir_quantita_accettata;
                        }
                        else
                        {
                            row.rcs_quantita = fir.fir_quantita;
                        }
                        row.rcs_um = fir.fir_um;
                        // A blank or whitespace production place falls back to the local unit.
                        if (string.IsNullOrWhiteSpace(fir.fir_luogo_produzione))
                        {
                            row.rcs_luogo_produzione = fir.fir_unita_locale;
                        }
                        else
                        {
                            row.rcs_luogo_produzione = fir.fir_luogo_produzione;
                        }
                        row.rcs_numero_fir = fir.fir_numero;
                        // Transport runs from the emission date to the arrival date, which may
                        // still be null.
                        row.rcs_data_inizio_ttr = fir.fir_data_emissione;
                        row.rcs_data_fine_trasporto = fir.fir_data_arrivo;
                        // The verified weight always takes the accepted quantity, even when that
                        // is 0 and rcs_quantita fell back to the declared quantity.
                        row.rcs_peso_verificato = fir.fir_quantita_accettata;
                        row.rcs_crs = fir.fir_crs;
                        row.crs_name = fir.crs_name;
                        row.rcs_cli = fir.fir_cli;
                        row.cli_desc = fir.cli_desc;
                        row.cli_codfis = fir.cli_codfis;
                        row.cli_albo_gest_amb = fir.cli_albo_gest_amb;
                        row.cli_num_autorizzazione = fir.cli_num_autorizzazione;
                        row.rcs_vet = fir.fir_vet;
                        row.vet_desc = fir.vet_desc;
                        row.vet_codfis = fir.vet_codfis;
                        row.vet_albo_gest_amb = fir.vet_albo_gest_amb;

                        // Destination fields are copied only when rcs_cop equals 9, which the
                        // transporter branch sets from the causal looked up by id 9. On the
                        // cedente path they stay unset.
                        if (row.rcs_cop == 9)
                        {
                            row.rcs_dst = fir.fir_dst_cli;
                            row.dst_desc = fir.dst_desc;
                            row.dst_codfis = fir.dst_codfis;
                            row.dst_albo_gest_amb = fir.dst_albo_gest_amb;
                            row.dst_num_autorizzazione = fir.dst_num_autorizzazione;
                        }

                        extra = null;
                        // The insert must come first, because the FIR update then copies rcs_anno
                        // and rcs_codice from the row to link the FIR to the new movement.
                        DbUtils.SqlWrite<RegistroCarScaDb, object>(ref cmd, new WriteDel<RegistroCarScaDb, object>(RegistroCarScaDb.Write), DbMessage.DB_INSERT, ref row, ref extra, true, false);
                        fir.fir_anno_rcs = row.rcs_anno;
                        fir.fir_codice_rcs = row.rcs_codice;
                        DbUtils.SqlWrite<FirCartaceoDb, object>(ref cmd, new WriteDel<FirCartaceoDb, object>(FirCartaceoDb.Write), DbMessage.DB_UPDATE, ref fir, ref extra, true, false);
                    }
                    // Closed explicitly before building the response; the using block would also
                    // dispose it.
                    conn.Close();


                    // The FIR returned here is the updated one, carrying the new register link
                    // when a row was written.
                    if (retVal.Data == null)
                    {
                        retVal.Data = new List<FirCartaceoDb>();
                    }
                    retVal.Data.Add(fir);
                    // RecordsTotal ends at 1, matching the single FIR in Data.
                    retVal.RecordsTotal += 1;

                    return retVal;
                }
            }
            catch (RsaException ex)
            {
                // RsaException, including the missing emission date, becomes a 500 carrying its
                // own error code and stack trace.
                var rsaResp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (OdbcException ex)
            {
                // The native code comes from the first ODBC error, or 0 when the collection is
                // empty.
                int err = 0;
                if (ex.Errors.Count > 0)
                {
                    err = ex.Errors[0].NativeError;
                }
                var rsaResp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (CryptographicException)
            {
                // Cryptographic and HttpException errors are rethrown untouched, so the generic
                // clause does not wrap them as 500.
                throw;
            }
            catch (HttpException)
            {
                throw;
            }
            catch (HttpResponseException ex)
            {
                // Catches HttpResponseException raised inside the try, such as the 404s. It logs
                // and rethrows it unchanged, keeping its status code.
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Anything else becomes a 500 with error code 0.
                var rsaResp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
        }

        /// <summary>
        /// Same flow for a received FIR. Only the destination role is checked, the causal is always
        /// 3, and no emission date is required.
        /// </summary>
        [HttpPost]
        [Route("api/rentri/registri/movimento-da-rfi/{codice}/{registro}")]
        public FacileJson<FirRicevutiDb> MovimentiDaFirRicevuti(int codice, string registro = "")
        {
            // Runs outside the try, as in the paper FIR endpoint.
            DbUtils.RentriSetupCheck(Request);

            if (string.IsNullOrWhiteSpace(registro))
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value  - registro");
            }

            if (codice == 0)
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value - codice");
            }
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();
                    var cmd = new OdbcCommand() { Connection = conn };

                    // Inizio verifiche 

                    RegistriDb reg = new RegistriDb();
                    if (!RegistriDb.Search(ref cmd, registro.Trim(), ref reg))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "REGISTRO non trovato");
                    }

                    FirRicevutiDb fir = new FirRicevutiDb();
                    // Fills fir through ref; a false return is a 404.
                    if (!FirRicevutiDb.Search(ref cmd, codice, ref fir, true))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "FIR non trovato");
                    }

                    // Only the destination tax code is compared, with the same ordinal,
                    // case-insensitive and null rules as the paper FIR test.
                    bool destinazione = string.Compare(fir.dst_codfis, DbUtils.GetStartupOptions().RentriCertIssuer, StringComparison.OrdinalIgnoreCase) == 0;

                    FacileJson<FirRicevutiDb> retVal = new FacileJson<FirRicevutiDb>();

                    if (destinazione)
                    {
                        RegistroCarScaDb row = new RegistroCarScaDb();
                        cmd.Parameters.Clear();
                        // Same MAX+1 numbering per register and year; an empty register starts at
                        // 1.
                        cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(rcs_codice),0) AS codice FROM admin.regcarsca WHERE rcs_registro = ?"
                            + " AND rcs_anno = ?");
                        cmd.Parameters.Add("@registro", OdbcType.VarChar).Value = registro.Trim();
                        cmd.Parameters.Add("@anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
                        var reader = cmd.ExecuteReader();
                        while (reader.Read())
                        {
                            row.rcs_anno = DbUtils.GetImpoOptions().dit_anno;
                            row.rcs_codice = 1 + reader.GetInt32(reader.GetOrdinal("codice"));
                            row.rcs_registro = registro.Trim();
                        }
                        // Closed before the command is reused for the causal search.
                        reader.Close();

                        object extra;
                        // The arrival timestamp is used when present; otherwise the server's local
                        // current time.
                        row.rcs_data = fir.rfi_arrivo ?? DateTime.Now;
                        CausaliOperazioniDb causalePrelievo = new CausaliOperazioniDb();
                        // Always the causal record with id 3 on this path.
                        if (!CausaliOperazioniDb.Search(ref cmd, 3, ref causalePrelievo))
                        {
                            throw CreateHttpResponseException(HttpStatusCode.NotFound,
                                "Causale Operazione (3 - T*) non trovato");
                        }
                        row.rcs_cop = causalePrelievo.cop_id;
                        row.cop_code = causalePrelievo.cop_code;
                        row.cop_name = causalePrelievo.cop_name;

                        row.rcs_eer = fir.rfi_eer;
                        row.eer_code = fir.eer_code;
                        row.eer_name = fir.eer_name;
                        row.rcs_desc_eer = fir.rfi_desc_eer;
                        row.rcs_prv = fir.rfi_prv;
                        row.prv_code = fir.prv_code;
                        row.prv_name = fir.prv_name;
                        row.rcs_stf = fir.rfi_stf;
                        row.stf_code = fir.stf_code;
                        row.stf_name = fir.stf_name;

                        // Zero accepted quantity falls back to the declared quantity, as in the
                        // paper FIR endpoint.
                        if (fir.rfi_quantita_accettata != 0)
                        {
                            row.rcs_quantita = fir.rfi_quantita_accettata;
                        }
                        else
                        {
                            row.rcs_quantita = fir.rfi_quantita;
                        }
                        row.rcs_um = fir.rfi_um;
                        row.rcs_numero_fir = fir.rfi_numero;
                        // Start of transport prefers rfi_arrivo and falls back to rfi_data_arrivo;
                        // with both null it stays null.
                        row.rcs_data_inizio_ttr = fir.rfi_arrivo;
                        if (row.rcs_data_inizio_ttr == null)
                        {
                            row.rcs_data_inizio_ttr = fir.rfi_data_arrivo;
                        }
                        // The end of transport always takes rfi_data_arrivo.
                        row.rcs_data_fine_trasporto = fir.rfi_data_arrivo;
                        row.rcs_peso_verificato = fir.rfi_quantita_accettata;
                        row.rcs_crs = fir.rfi_crs;
                        row.crs_name = fir.crs_name;
                        row.rcs_cli = fir.rfi_cli;
                        row.cli_desc = fir.cli_desc;
                        row.cli_codfis = fir.cli_codfis;
                        row.cli_albo_gest_amb = fir.cli_albo_gest_amb;

                        // A blank production place falls back to the local unit.
                        if (string.IsNullOrWhiteSpace(fir.rfi_luogo_produzione))
                        {
                            row.rcs_luogo_produzione = fir.rfi_unita_locale;
                        }
                        else
                        {
                            row.rcs_luogo_produzione = fir.rfi_luogo_produzione;
                        }
                        // No destination fields are copied in this endpoint.
                        row.rcs_vet = fir.rfi_vet;
                        row.vet_desc = fir.vet_desc;
                        row.vet_codfis = fir.vet_codfis;
                        row.vet_albo_gest_amb = fir.vet_albo_gest_amb;
                        extra = null;
                        // Insert first, then store the row's year and code on the received FIR.
                        DbUtils.SqlWrite<RegistroCarScaDb, object>(ref cmd, new WriteDel<RegistroCarScaDb, object>(RegistroCarScaDb.Write), DbMessage.DB_INSERT, ref row, ref extra, true, false);
                        fir.rfi_anno_rcs = row.rcs_anno;
                        fir.rfi_codice_rcs = row.rcs_codice;
                        DbUtils.SqlWrite<FirRicevutiDb, object>(ref cmd, new WriteDel<FirRicevutiDb, object>(FirRicevutiDb.Write), DbMessage.DB_UPDATE, ref fir, ref extra, true, false);
                    }
                    conn.Close();

                    if (retVal.Data == null)
                    {
                        retVal.Data = new List<FirRicevutiDb>();
                    }
                    // Returns the received FIR, linked or not, as the single item.
                    retVal.Data.Add(fir);
                    retVal.RecordsTotal += 1;

                    return retVal;
                }
            }
            catch (RsaException ex)
            {
                var rsaResp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0)
                {
                    err = ex.Errors[0].NativeError;
                }
                var rsaResp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (CryptographicException)
            {
                throw;
            }
            catch (HttpException)
            {
                throw;
            }
            catch (HttpResponseException ex)
            {
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                var rsaResp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
        }

        /// <summary>
        /// Assigns progressive numbers to a register's movements through
        /// RegistroCarScaDb.Numerazione and reports the outcome as one message string.
        /// </summary>
        [HttpPut]
        [Route("api/rentri/registri/movimenti/progressivi/{registro}")]
        public FacileJson<string> AttribuzioneProgressivi(string registro)
        {
            // Runs outside the try, so its errors are not remapped.
            DbUtils.RentriSetupCheck(Request);

            if (string.IsNullOrWhiteSpace(registro))
            {
                throw CreateHttpResponseException(HttpStatusCode.BadRequest, "Null input value  - registro");
            }
            try
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    conn.Open();
                    var cmd = new OdbcCommand() { Connection = conn };

                    // Inizio verifiche 

                    RegistriDb reg = new RegistriDb();
                    // Unlike the FIR endpoints, the found register is passed on to the numbering
                    // call.
                    if (!RegistriDb.Search(ref cmd, registro.Trim(), ref reg))
                    {
                        throw CreateHttpResponseException(HttpStatusCode.NotFound, "REGISTRO non trovato (" + registro.Trim() + ")");
                    }

                    FacileJson<string> retVal = new FacileJson<string>();

                    // The return value is reported in the message as the number of progressives
                    // assigned.
                    retVal.RecordsTotal = RegistroCarScaDb.Numerazione(ref cmd, ref reg);

                    conn.Close();

                    string logOut;
                    // Zero yields a "none assigned" message instead of the count.
                    if (retVal.RecordsTotal == 0)
                    {
                        logOut = "Nessun progressivo attribuito al registro " + registro.Trim();
                    }
                    else
                    {
                        // The message embeds an HTML line break for display.
                        logOut = string.Format("Progressivi attribuiti al registro<br>{0} : {1}", registro.Trim(), retVal.RecordsTotal);
                    }
                    if (retVal.Data == null)
                    {
                        retVal.Data = new List<string>();
                    }
                    retVal.Data.Add(logOut);
                    // Incremented after the message is built, so a count of 5 returns RecordsTotal
                    // 6 and zero returns 1.
                    retVal.RecordsTotal++;
                    return retVal;
                }
            }
            catch (RsaException ex)
            {
                // Same exception mapping as the FIR endpoints: RsaException becomes a 500 with its
                // own code.
                var rsaResp = new RsaResponse(ExceptionsType.RSA_EXCEPTION, ex.GetError(), ex.Message, ex.GetStackTrace());
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (OdbcException ex)
            {
                int err = 0;
                if (ex.Errors.Count > 0)
                {
                    // The first ODBC error supplies the native code; 0 if there is none.
                    err = ex.Errors[0].NativeError;
                }
                var rsaResp = new RsaResponse(ExceptionsType.ODBC_EXCEPTION, err, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
            catch (CryptographicException)
            {
                throw;
            }
            catch (HttpException)
            {
                throw;
            }
            catch (HttpResponseException ex)
            {
                // The 404 for an unknown register is logged here and keeps its status.
                Log.Error("Generata HttpResponseException non gestita : " + ex.GetType().FullName + ": " + ex.Message + "\n" + ex.StackTrace + "\n\n");
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure becomes a generic 500 with code 0.
                var rsaResp = new RsaResponse(ExceptionsType.GENERIC_EXCEPTION, 0, ex.Message, ex.StackTrace);
                throw CreateHttpResponseException(HttpStatusCode.InternalServerError, rsaResp);
            }
        }

    }
}
