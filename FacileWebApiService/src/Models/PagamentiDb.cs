/*
 * Maps a row of admin.pagament, keyed by pag_codice, and reads and writes it over ODBC. Search
 * loads a record, opening its own connection when no command is given, and Reload refreshes an
 * object through it. Write first fills defaults and normalises text, then checks concurrency and
 * mandatory fields and derives the numeric pag_tipo_pag from the pag_tipo label. Finally it runs a
 * bulk insert, an insert with automatic renumbering, an update, or a delete that is refused while
 * other tables still reference the code. All statements reuse the caller's command.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Common;
using System.Data.Odbc;
using static FacileWebApiService.Helpers.DbUtils;

namespace FacileWebApiService.Models
{
    public class PagamentiDb
    {
        /// <summary>
        /// Refreshes pag from the stored row after a write; a missing row raises the deleted-row
        /// error.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref PagamentiDb pag)
        {
            if (!Search(ref cmd, pag.pag_codice, ref pag))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }

        public PagamentiDb()
        {
            // this cannot be passed by ref in a class, so a local reference to the same object is
            // used.
            PagamentiDb pag = this;
            Initialize(ref pag);
        }

        // Properties of the table
        public int pag_codice { get; set; }
        public string pag_desc { get; set; }
        public int pag_rate { get; set; }
        public int pag_inizio { get; set; }
        public int pag_periodicita { get; set; }
        public string pag_tipo_scadenza { get; set; }
        public string pag_mese1 { get; set; }
        public string pag_mese2 { get; set; }
        public string pag_mese3 { get; set; }
        public int pag_tratta_0 { get; set; }
        public int pag_tratta_1 { get; set; }
        public int pag_tratta_2 { get; set; }
        public int pag_bolli { get; set; }
        public double pag_tot_bolli { get; set; }
        public int pag_banche { get; set; }
        public double pag_tot_banche { get; set; }
        public int pag_tipo_pag { get; set; }
        public string pag_cod_gesa { get; set; }
        public string pag_user { get; set; }
        public DateTime? pag_last_update { get; set; }
        public string pag_aggancio { get; set; }
        public Boolean pag_nota_alimentari { get; set; }
        public string pag_tipo { get; set; }
        public string pag_cod_teamsys { get; set; }

        public static String GetTableDescription() { return "Pagamenti"; }

        /// <summary>
        /// Code 0 counts as found without any query, leaving pag only initialized. Otherwise the
        /// result is whether any row matches, and pag is filled only when it is not null.
        /// </summary>
        public static Boolean Search(ref OdbcCommand cmd, int codice, ref PagamentiDb pag, Boolean writeLock = false)
        {
            if (pag != null)
                Initialize(ref pag);

            // Search void index
            if (codice == 0)
                return true;

            // No connection: open a new one
            if (cmd == null)
            {
                // The temporary connection lives only for the recursive call. It is closed
                // explicitly and disposed again by the using block.
                using (OdbcConnection cnn = new OdbcConnection(GetConnectionString()))
                {
                    cnn.Open();
                    OdbcCommand cmdd = new OdbcCommand { Connection = cnn };
                    Boolean retVal = Search(ref cmdd, codice, ref pag, writeLock);
                    cnn.Close();
                    return retVal;
                }
            }

            // Execute query
            String qry = "SELECT * FROM admin.pagament WHERE pag_codice = ?";
            if (writeLock)
                qry += GetSearchLockString();
            cmd.CommandText = QueryAdapt(qry, 1);

            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

            OdbcDataReader dbResp = cmd.ExecuteReader();

            // HasRows is read before the loop, so existence is reported even when pag is null and
            // no row is consumed.
            Boolean isFound = dbResp.HasRows;

            while (pag != null && dbResp.Read())
                SqlRead(ref dbResp, ref pag);

            dbResp.Close();

            return isFound;
        }

        /// <summary>
        /// pag is changed in place, so the caller sees every change. This covers defaults,
        /// trimming, upper-casing, the derived pay type and, on insert, a possibly new code.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref PagamentiDb pag, ref object obj, Boolean joined = false)
        {
            // default values before checks
            if (String.IsNullOrWhiteSpace(pag.pag_mese1))
                pag.pag_mese1 = "NESSUNO";

            // Blank month fields all default to NESSUNO, so none is stored empty.
            if (String.IsNullOrWhiteSpace(pag.pag_mese2))
                pag.pag_mese2 = "NESSUNO";

            if (String.IsNullOrWhiteSpace(pag.pag_mese3))
                pag.pag_mese3 = "NESSUNO";

            // When no tratta field is set, tratta_0 becomes 1. For example 0,0,0 becomes 1,0,0,
            // while 0,2,0 is left as is.
            if (pag.pag_tratta_0 == 0 && pag.pag_tratta_1 == 0 && pag.pag_tratta_2 == 0)
                pag.pag_tratta_0 = 1;

            // A zero or negative number of instalments becomes 1.
            if (pag.pag_rate <= 0)
                pag.pag_rate = 1;

            if (String.IsNullOrWhiteSpace(pag.pag_tipo))
                pag.pag_tipo = "RIMESSA DIRETTA";

            if (String.IsNullOrWhiteSpace(pag.pag_tipo_scadenza))
                pag.pag_tipo_scadenza = "DATA FATTURA";

            // Tidy up
            Trim(ref pag);
            // Defaults are applied before this step. The pay-type switch below matches only exact
            // upper-case labels.
            ToUpper(ref pag);

            // Check records matching creteria exists
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                // Optimistic concurrency: the stored record is re-read under a write lock. It must
                // still exist and have the same pag_last_update as the caller's copy.
                PagamentiDb pg1 = new PagamentiDb();
                if (!Search(ref cmd, pag.pag_codice, ref pg1, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (pg1.pag_last_update != pag.pag_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            // Check mandatory fields
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
                if (String.IsNullOrWhiteSpace(pag.pag_desc))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({pag.pag_codice}) : desc", RsaException.CampoObbligatorioErr);

            // Set pay type defaults
            pag.pag_tipo_pag = 0;

            // Maps the label to its numeric code; for example BONIFICO gives 10 and RI.BA. gives
            // 2. Both card labels give 13. Any unlisted label, such as a misspelling, is rewritten
            // to RIMESSA DIRETTA with code 1, so pag_tipo_pag never stays 0.
            switch (pag.pag_tipo)
            {
                case "RIMESSA DIRETTA":
                    pag.pag_tipo_pag = 1;
                    break;
                case "CONTANTI":
                    pag.pag_tipo_pag = 7;
                    break;
                case "CONTRASSEGNO":
                    pag.pag_tipo_pag = 6;
                    break;
                case "ASSEGNO":
                    pag.pag_tipo_pag = 5;
                    break;
                case "ASSEGNO CIRCOLARE":
                    pag.pag_tipo_pag = 8;
                    break;
                case "CONTANTI PRESSO TESORERIA":
                    pag.pag_tipo_pag = 9;
                    break;
                case "BONIFICO":
                    pag.pag_tipo_pag = 10;
                    break;
                case "TRATTA":
                    pag.pag_tipo_pag = 4;
                    break;
                case "VAGLIA CAMBIARIO":
                    pag.pag_tipo_pag = 11;
                    break;
                case "BOLLETTINO BANCARIO":
                    pag.pag_tipo_pag = 12;
                    break;
                case "CARTA DI CREDITO":
                    pag.pag_tipo_pag = 13;
                    break;
                case "CARTA DI PAGAMENTO":
                    pag.pag_tipo_pag = 13;
                    break;
                case "RID":
                    pag.pag_tipo_pag = 3;
                    break;
                case "RID UTENZE":
                    pag.pag_tipo_pag = 14;
                    break;
                case "RID VELOCE":
                    pag.pag_tipo_pag = 15;
                    break;
                case "RI.BA.":
                    pag.pag_tipo_pag = 2;
                    break;
                case "MAV":
                    pag.pag_tipo_pag = 16;
                    break;
                case "QUIETANZA ERARIO":
                    pag.pag_tipo_pag = 17;
                    break;
                case "GIROCONTO CONTI SPECIALI":
                    pag.pag_tipo_pag = 18;
                    break;
                case "DOMICILIAZIONE BANCARIA":
                    pag.pag_tipo_pag = 19;
                    break;
                case "DOMICILIAZIONE POSTALE":
                    pag.pag_tipo_pag = 20;
                    break;
                case "BOLLETTINO DI C/C POSTALE":
                    pag.pag_tipo_pag = 21;
                    break;
                case "SEPA DIRECT DEBIT":
                    pag.pag_tipo_pag = 22;
                    break;
                case "SEPA DIRECT DEBIT CORE":
                    pag.pag_tipo_pag = 23;
                    break;
                case "SEPA DIRECT DEBIT B2B":
                    pag.pag_tipo_pag = 24;
                    break;
                case "TRATTENUTA SOMME RISCOSSE":
                    pag.pag_tipo_pag = 25;
                    break;
                case "PAGO PA":
                    pag.pag_tipo_pag = 26;
                    break;
                default:
                    pag.pag_tipo_pag = 1;
                    pag.pag_tipo = "RIMESSA DIRETTA";
                    break;
            }

            // Execute command
            switch (msg)
            {
                // Bulk insert skips the concurrency check and Reload. A duplicate code turns the
                // insert into an update of the existing row. A duplicate-key error on that update
                // is reported as the duplicate-record error with the code.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = SqlCommand(ref cmd, DbMessage.DB_INSERT, ref pag, "admin.pagament");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException ex)
                    {
                        if (IsDupKeyErr(ex))
                        {
                            try
                            {
                                cmd.CommandText = SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref pag, "admin.pagament", "WHERE pag_codice = ?");
                                // The key goes after the SET parameters prepared by SqlCommand
                                // because the ? placeholders are bound by position.
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = pag.pag_codice;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException ux)
                            {
                                if (IsDupKeyErr(ux))
                                    throw new RsaException(RsaException.DuplicateMsg + $" ({pag.pag_codice})", RsaException.DuplicateErr);
                                else
                                    throw;
                            }
                        }
                        else
                            throw;
                    }
                    break;
                case DbMessage.DB_INSERT:
                    // Each duplicate-key error increments pag_codice and retries. For example, if
                    // codes 5 and 6 exist, a request for 5 tries 5, then 6, and is stored as 7.
                    // Any other ODBC error is rethrown.
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = SqlCommand(ref cmd, DbMessage.DB_INSERT, ref pag, "admin.pagament");
                            cmd.ExecuteNonQuery();
                            Reload(ref cmd, ref pag);
                        }
                        catch (OdbcException ex)
                        {
                            if (IsDupKeyErr(ex))
                            {
                                pag.pag_codice++;
                                continue;
                            }
                            else
                                throw;
                        }
                        // Reached only after a successful insert and Reload, ending the retry
                        // loop.
                        break;
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // Updates the row with the caller's code, then reloads it so stored values
                    // replace the object's fields.
                    cmd.CommandText = SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref pag, "admin.pagament", "WHERE pag_codice = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = pag.pag_codice;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref pag);
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Deletion is refused with the cancel error as soon as any referencing table
                    // below still holds this code. Convert.ToInt64 accepts whichever numeric type
                    // the driver returns for COUNT(*).
                    cmd.CommandText = QueryAdapt("SELECT COUNT(*) FROM admin.clienti1 WHERE cli_pag = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = pag.pag_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    cmd.CommandText = QueryAdapt("SELECT COUNT(*) FROM admin.fornito1 WHERE for_pag = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = pag.pag_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    cmd.CommandText = QueryAdapt("SELECT COUNT(*) FROM admin.pnota1 WHERE pno_pag = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = pag.pag_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    // admin.scadenze is checked twice, with sca_relaz 0 and with 1, so a reference
                    // under either value blocks the delete.
                    cmd.CommandText = QueryAdapt("SELECT COUNT(*) FROM admin.scadenze WHERE sca_relaz = ? AND sca_pag = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@rel", OdbcType.SmallInt).Value = 0;
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = pag.pag_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    cmd.CommandText = QueryAdapt("SELECT COUNT(*) FROM admin.scadenze WHERE sca_relaz = ? AND sca_pag = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@rel", OdbcType.SmallInt).Value = 1;
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = pag.pag_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    cmd.CommandText = QueryAdapt("SELECT COUNT(*) FROM admin.fatture2 WHERE fat_pag = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = pag.pag_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    cmd.CommandText = QueryAdapt("SELECT COUNT(*) FROM admin.associaz WHERE asg_pag = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = pag.pag_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    // Reached only when all seven counts are zero.
                    cmd.CommandText = QueryAdapt("DELETE FROM admin.pagament WHERE pag_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = pag.pag_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }
    }
}
