/*
 * Reads, numbers, validates and writes rows of admin.scadenze, keyed by the pair sca_relaz and
 * sca_num, and builds them from a FattureDb document. Search loads one row, either plain or with
 * the descriptions joined in. Write and GenScadenze run their inserts and updates through Search,
 * Blank and Reload. Every method works on a caller's OdbcCommand and replaces its CommandText and
 * parameters, so callers can run several steps on one connection. Search and Blank also accept a
 * null command and then open their own connection. The static ExcludeFields list keeps the joined
 * description properties out of every plain read and every INSERT or UPDATE.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// One scadenze row: the properties under the first heading map one to one to columns of
    /// admin.scadenze, and those under the second are filled only by JoinQuery.
    /// </summary>
    public class ScadenzeDb
    {
        // Counted fields
        public short sca_relaz { get; set; }
        /// <summary>
        /// Row number, unique only together with sca_relaz; Blank proposes MAX+1 within the same
        /// sca_relaz, and the insert paths raise it on duplicate keys.
        /// </summary>
        public int sca_num { get; set; }
        public int sca_cod_mov { get; set; }
        /// <summary>
        /// Customer or supplier code: it is checked against ClientiDb when sca_relaz is 0,
        /// otherwise against FornitoriDb, and the joins follow the same rule.
        /// </summary>
        public int sca_cli_for { get; set; }
        public DateTime? sca_data_fattura { get; set; }
        public int sca_nota { get; set; }
        public string sca_protocollo { get; set; }
        /// <summary>
        /// Payment code; Write checks that it exists and copies its pag_tipo_pag into sca_tipo_pag.
        /// </summary>
        public int sca_pag { get; set; }
        /// <summary>
        /// Copied from the payment record on write and on generation; the customer branch of
        /// DB_CONTAB uses the values 2, 3 and 4 to pick the dit_con_effetti causale instead of
        /// dit_con_inc.
        /// </summary>
        public int sca_tipo_pag { get; set; }
        public int sca_ban { get; set; }
        /// <summary>
        /// Date of this row; GenScadenze computes it from the payment terms and moves it forward
        /// for each further rate.
        /// </summary>
        public DateTime? sca_data { get; set; }
        public double sca_importo { get; set; }
        /// <summary>
        /// GenScadenze sets this to 1 on every generated rate except the last, and sets sca_tipo_1
        /// to 1 on the last one only.
        /// </summary>
        public int sca_tipo_0 { get; set; }
        public int sca_tipo_1 { get; set; }
        /// <summary>
        /// 0 while open and 1 once settled; DB_CONTAB switches between the two, UnGenScadenze
        /// deletes only rows with 0, and CalcolaSaldoScadenze sums only rows with 0.
        /// </summary>
        public int sca_pagato { get; set; }
        public DateTime? sca_data_giro { get; set; }
        /// <summary>
        /// Supplier code that is checked on write and joined as alias x to give for_desc, separate
        /// from sca_cli_for.
        /// </summary>
        public int sca_forn { get; set; }
        public string sca_desc { get; set; }
        public double sca_tot_fat { get; set; }
        public DateTime? sca_emessa { get; set; }
        /// <summary>
        /// Document number; together with sca_relaz, sca_anno and sca_tipo_fat it finds every row
        /// generated from one FattureDb.
        /// </summary>
        public int sca_cod_fat { get; set; }
        public int sca_cont { get; set; }     // ATTENZIONE: qui i SETTE bit di flag per la cont. auto
        /// <summary>
        /// Set from dit_anno at generation, so deleting and regenerating only touch rows of the
        /// current year setting.
        /// </summary>
        public int sca_anno { get; set; }
        public int sca_printed { get; set; }
        public int sca_age { get; set; }
        /// <summary>
        /// Destination code; GenScadenze copies fat_dest only when fat_rel_des is set, and its
        /// existing-row check only runs in that case.
        /// </summary>
        public int sca_dst { get; set; }
        public double sca_interessi { get; set; }
        public int sca_sez { get; set; }
        /// <summary>
        /// Document type copied from fat_tipo; it is part of the key used to find generated rows
        /// again.
        /// </summary>
        public short sca_tipo_fat { get; set; }
        public int sca_locked { get; set; }
        public DateTime? sca_data_pag { get; set; }    // ATTENZIONE: qui data contabilizzazione pagamento
        public bool sca_parked { get; set; }
        public string sca_user { get; set; }
        /// <summary>
        /// Optimistic concurrency token: Write compares it with the stored value before any update,
        /// delete or posting and throws when they differ.
        /// </summary>
        public DateTime? sca_last_update { get; set; }
        public int sca_mezzo { get; set; }
        public double sca_ass { get; set; }
        public string sca_fattura_free { get; set; }
        public bool sca_insoluto { get; set; }
        public DateTime? sca_data_orig { get; set; }
        public string sca_fattura { get; set; }
        /// <summary>
        /// 1-based position of the rate inside its generation run. Rates with zero amount are not
        /// inserted but still use up their number.
        /// </summary>
        public short sca_rata_num { get; set; }
        /// <summary>
        /// Rate count taken from the payment record. An extra bank-charge rate added during
        /// generation is not counted here.
        /// </summary>
        public short sca_rate_tot { get; set; }

        // Joined fields
        public string clf_desc { get; set; }
        /// <summary>
        /// The properties from here down come only from JoinQuery and are listed in ExcludeFields,
        /// so SQL built for admin.scadenze never includes them.
        /// </summary>
        public string pag_desc { get; set; }
        public string ban_desc { get; set; }
        public string pag_tipo { get; set; }
        public string for_desc { get; set; }
        public string age_desc { get; set; }
        public string dst_desc { get; set; }
        public string dst_indirizzo { get; set; }
        public string dst_citta { get; set; }

        /// <summary>
        /// Fills every property with the defaults of DbUtils.Initialize. A class instance cannot
        /// pass this by ref, so a local copy of the reference is handed over instead.
        /// </summary>
        public ScadenzeDb()
        {
            var self = this;
            DbUtils.Initialize(ref self);
        }

        // Metodi di accesso al database
        private static readonly List<string> ExcludeFields = new List<string>
        {
            "clf_desc", "pag_desc", "ban_desc", "pag_tipo", "for_desc",
            "age_desc", "dst_desc", "dst_indirizzo", "dst_citta"
        };
        /// <summary>
        /// Returns scadenze.* plus descriptions. clf_desc comes from clienti1 when sca_relaz is 0
        /// and from fornito1 alias f otherwise. fornito1 is joined a second time as x for sca_forn,
        /// and that join gives for_desc. Callers append their own WHERE clause.
        /// </summary>
        private static readonly string JoinQuery = @"
		SELECT scadenze.*, pag_desc, ban_desc, pag_tipo, age_desc, dst_desc, dst_indirizzo, dst_citta, x.for_desc AS for_desc,
		(
			CASE
				WHEN sca_relaz = 0 THEN cli_desc
				ELSE f.for_desc
			END
		) AS clf_desc
		FROM admin.scadenze
		LEFT JOIN admin.pagament ON sca_pag = pag_codice
		LEFT JOIN admin.banche1 ON sca_ban = ban_codice
		LEFT JOIN admin.clienti1 ON (sca_cli_for = cli_codice AND sca_relaz = 0)
		LEFT JOIN admin.fornito1 f ON (sca_cli_for = f.for_codice AND sca_relaz = 1)
		LEFT JOIN admin.agenti1 ON sca_age = age_codice
		LEFT JOIN admin.fornito1 x ON sca_forn = x.for_codice
		LEFT JOIN admin.destina1 ON sca_dst = dst_codice";
        /// <summary>
        /// Uses the same joins as JoinQuery, so a WHERE clause written for the joined list also
        /// works for counting its rows.
        /// </summary>
        private static readonly string CountQuery = @"
		SELECT COUNT(*)
		FROM admin.scadenze
		LEFT JOIN admin.pagament ON sca_pag = pag_codice
		LEFT JOIN admin.banche1 ON sca_ban = ban_codice
		LEFT JOIN admin.clienti1 ON (sca_cli_for = cli_codice AND sca_relaz = 0)
		LEFT JOIN admin.fornito1 f ON (sca_cli_for = f.for_codice AND sca_relaz = 1)
		LEFT JOIN admin.agenti1 ON sca_age = age_codice
		LEFT JOIN admin.fornito1 x ON sca_forn = x.for_codice
		LEFT JOIN admin.destina1 ON sca_dst = dst_codice";

        public static string GetJoinQuery()
        {
            return JoinQuery;
        }

        public static string GetCountQuery()
        {
            return CountQuery;
        }

        /// <summary>
        /// Returns the shared static list itself, not a copy, so a change made by a caller affects
        /// every later read and write in this class.
        /// </summary>
        public static List<string> GetJoinExcludeFields()
        {
            return ExcludeFields;
        }

        /// <summary>
        /// Loads the row with key (rel, codice) into sca and returns whether the query produced any
        /// row. If sca is null, only existence is tested. If cmd is null, the method opens its own
        /// connection and calls itself with a new command on it.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, short rel, int codice, ref ScadenzeDb sca, bool joined = false, bool writeLock = false)
        {
            // Resets the target before anything else, so a miss or a zero code leaves sca with
            // defaults and not with stale values.
            if (sca != null)
            {
                DbUtils.Initialize(ref sca);
            }

            // A zero code is reported as found without any query; the existence checks in Write
            // depend on this to let optional codes left at 0 pass.
            if (codice == 0)
            {
                return true;
            }

            if (cmd != null)
            {
                string cls, where;

                if (!joined)
                {
                    cls = "SELECT * FROM admin.scadenze";
                    where = " WHERE sca_relaz = ? AND sca_num = ?";
                }
                else
                {
                    cls = JoinQuery;
                    where = " WHERE sca_relaz = ? AND sca_num = ?";
                }

                // The lock suffix is added only to the plain query, so a joined search never takes
                // a lock even when writeLock is true.
                if (writeLock && !joined)
                {
                    where += DbUtils.GetSearchLockString();
                }

                // Create command string
                cmd.CommandText = DbUtils.QueryAdapt(cls + where);

                // Add parameters
                cmd.Parameters.Clear();
                // The parameters are positional ODBC markers, so they must be added in the same
                // order as the two ? in the WHERE clause: relation first, then number.
                cmd.Parameters.Add("@relaz", OdbcType.SmallInt).Value = rel;
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

                // Create data reader
                OdbcDataReader reader = cmd.ExecuteReader();
                // Taken before reading, so the result stays true when the caller passed a null sca
                // and nothing is read.
                bool isFetched = reader.HasRows;

                while (sca != null && reader.Read())
                {
                    // A plain SELECT * has no description columns, so the joined properties are
                    // skipped; a joined read fills them as well.
                    DbUtils.SqlRead(ref reader, ref sca, joined ? null : ExcludeFields);
                }

                reader.Close();

                return isFetched;
            }
            else
            {
                // With no command given, the call makes its own connection; the using block
                // disposes it even when the recursive call throws.
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var c = new OdbcCommand
                    {
                        Connection = conn
                    };

                    bool b = Search(ref c, rel, codice, ref sca, joined, writeLock);

                    conn.Close();

                    return b;
                }
            }
        }

        /// <summary>
        /// Prepares sca as a new row of relation tipo with default values. The number is one above
        /// the highest already used for that relation, for example 42 when the maximum is 41. If
        /// cmd is null, the method opens its own connection.
        /// </summary>
        public static void Blank(ref OdbcCommand cmd, ref ScadenzeDb sca, short tipo)
        {
            if (cmd != null)
            {
                // Imposta delle variabili di default
                sca.sca_num = 1;
                // The relation is set here and also used to filter the MAX query below, so the
                // number is unique only within the relation passed.
                sca.sca_relaz = tipo;
                sca.sca_tipo_0 = 1;
                sca.sca_data = DateTime.Now;
                sca.sca_emessa = DateTime.Now;
                sca.sca_sez = 1;

                // Ricerca il massimo numero per questo tipo
                cmd.CommandText = DbUtils.QueryAdapt("SELECT COALESCE(MAX(sca_num),0) FROM admin.scadenze WHERE sca_relaz = ?");

                cmd.Parameters.Clear();
                cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tipo;

                // COALESCE turns an empty table into 0, so the first row of a relation gets number
                // 1. The scalar goes through Int64 before it is narrowed to int.
                sca.sca_num += (int)Convert.ToInt64(cmd.ExecuteScalar());
            }
            else
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var c = new OdbcCommand
                    {
                        Connection = conn
                    };

                    Blank(ref c, ref sca, tipo);
                }
            }
        }

        /// <summary>
        /// Carries out one DbMessage on sca. The checks run first, then the switch does the SQL.
        /// Every path except DB_BULK_INS, DB_DELETE, DB_CLEAR and DB_RIMUOVI reloads sca from the
        /// database at the end, so the caller gets the stored values back, joined when requested.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref ScadenzeDb sca, ref object obj, bool joined = false)
        {
            // Strings are trimmed and upper-cased before the concurrency compare and before any
            // SQL, so the stored text always has that form.
            DbUtils.Trim(ref sca);
            DbUtils.ToUpper(ref sca);

            // Holds the stored version read under lock. For DB_INSERT and DB_BULK_INS it is never
            // read and keeps its defaults.
            ScadenzeDb oldSca = new ScadenzeDb();

            // Verifiche preliminari
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_RICREA || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE || msg == DbMessage.DB_CONTAB)
            {
                // Verifica che la scadenza non sia stata stata cancellata da un altro utente
                if (!Search(ref cmd, sca.sca_relaz, sca.sca_num, ref oldSca, false, true))
                {
                    // A locked search that finds no row means the row is gone, and the write stops
                    // before any SQL changes data.
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                }

                // Verifica che la scadenza non sia stata modificata da un altro utente
                if (oldSca.sca_last_update != sca.sca_last_update)
                {
                    // A different sca_last_update means the row was written after the caller read
                    // it, and the stale write is refused.
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }
            }

            // Existence checks for the codes that an insert, update or posting writes. Any code
            // left at 0 passes through Search's zero shortcut.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_CONTAB)
            {
                // Verifica che il cliente esista
                if (sca.sca_relaz == 0)
                {
                    // A null target turns Search into a pure existence test, so nothing is read
                    // into memory.
                    ClientiDb cli = null;

                    if (!ClientiDb.Search(ref cmd, sca.sca_cli_for, ref cli))
                    {
                        throw new RsaException(RsaException.ClientiMsg, RsaException.ClientiErr);
                    }
                }
                else
                {
                    FornitoriDb forn = null;

                    if (!FornitoriDb.Search(ref cmd, sca.sca_cli_for, ref forn))
                    {
                        throw new RsaException(RsaException.FornitoriMsg, RsaException.FornitoriErr);
                    }
                }

                // Verifica che la sezione esista
                SezioniDb sez = null;

                if (!SezioniDb.Search(ref cmd, sca.sca_sez, ref sez))
                {
                    throw new RsaException(RsaException.SezioneMsg, RsaException.SezioneErr);
                }

                // Verifica che l'agente esista
                AgentiDb age = null;

                if (!AgentiDb.Search(ref cmd, sca.sca_age, ref age))
                {
                    throw new RsaException(RsaException.AgentiMsg, RsaException.AgentiErr);
                }

                // Verifica che il destinarario esista
                DestinatariDb dest = null;

                if (!DestinatariDb.Search(ref cmd, sca.sca_dst, ref dest))
                {
                    throw new RsaException(RsaException.DestinMsg, RsaException.DestinErr);
                }

                // Verifica che il pagamento esista
                PagamentiDb pag = new PagamentiDb();

                // Unlike the other lookups, this one needs the record itself, because the payment
                // type is copied from it below.
                if (!PagamentiDb.Search(ref cmd, sca.sca_pag, ref pag))
                {
                    throw new RsaException(RsaException.PagamentiMsg, RsaException.PagamentiErr);
                }

                // The payment type is always taken from the payment record, so a value sent by the
                // caller is overwritten.
                sca.sca_tipo_pag = pag.pag_tipo_pag;

                // Verifica che la banca esista
                BancheDb ban = null;

                if (!BancheDb.Search(ref cmd, sca.sca_ban, ref ban))
                {
                    throw new RsaException(RsaException.BancheMsg, RsaException.BancheErr);
                }

                // Verifica che il fornitore esista
                FornitoriDb forGiro = null;

                if (!FornitoriDb.Search(ref cmd, sca.sca_forn, ref forGiro))
                {
                    throw new RsaException(RsaException.ForGiroMsg, RsaException.ForGiroErr);
                }
            }

            // DB_CONTAB uses the stored sca_pagato to choose between posting and reversing. For
            // example, a stored 1 resets the row to open and clears the payment date.
            if (msg == DbMessage.DB_CONTAB)
            {
                // Deve avere una data di contabilizzazione
                if (sca.sca_data_pag == null)
                {
                    throw new RsaException(RsaException.DataPagIngMsg, RsaException.DataPagInErr);
                }

                // oldSca was read under lock at the top of the method, so this reflects the stored
                // state and not what the caller sent.
                if (oldSca.sca_pagato == 0)
                {
                    sca.sca_pagato = 1;
                }
                else
                {
                    // Si tratta di una contabilizzazione invertita
                    sca.sca_pagato = 0;
                    sca.sca_data_pag = null;
                }
            }

            // Message values with no case here pass the checks above but write nothing.
            switch (msg)
            {
                // Sync: inserts the row under its own number, or on a duplicate key updates it.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        // Tries to insert the row with the number it carries. A duplicate key
                        // falls back to an update of the row with the same relation and number.
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref sca, "admin.scadenze", null, ExcludeFields);
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException e)
                    {
                        if (!DbUtils.IsDupKeyErr(e))
                        {
                            throw;
                        }

                        // The two key parameters are appended after whatever SqlCommand placed on
                        // cmd, so that they fill the two ? of the trailing WHERE clause in order.
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref sca, "admin.scadenze", "WHERE sca_relaz = ? AND sca_num = ?", ExcludeFields);
                        cmd.Parameters.Add("@rel", OdbcType.SmallInt).Value = sca.sca_relaz;
                        cmd.Parameters.Add("@num", OdbcType.Int).Value = sca.sca_num;
                        cmd.ExecuteNonQuery();
                    }
                    break;

                case DbMessage.DB_INSERT:
                    // Retries until an insert succeeds, raising sca_num by one after each
                    // duplicate key. For example, a Blank number of 42 already taken by another
                    // insert becomes 43 and so on, and the reload then returns the stored row.
                    while (true)
                    {
                        try
                        {
                            // Scrive il movimento
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref sca, "admin.scadenze", null, ExcludeFields);
                            cmd.ExecuteNonQuery();
                            Reload(ref cmd, ref sca, joined);
                            break;
                        }
                        catch (OdbcException e)
                        {
                            // Se chiave duplicata aumenta il numero e riprova
                            if (!DbUtils.IsDupKeyErr(e))
                            {
                                // Errors other than a duplicate key end the loop and reach the
                                // caller unchanged.
                                throw;
                            }

                            sca.sca_num++;
                        }
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                case DbMessage.DB_RICREA:
                    // Aggiorna la scadenza
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref sca, "admin.scadenze", "WHERE sca_relaz = ? AND sca_num = ?", ExcludeFields);
                    // Positional parameters matching the WHERE clause, appended after the ones
                    // SqlCommand set for the updated columns.
                    cmd.Parameters.Add("@rel", OdbcType.SmallInt).Value = sca.sca_relaz;
                    cmd.Parameters.Add("@num", OdbcType.Int).Value = sca.sca_num;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref sca, joined);
                    break;

                // First stores the toggled sca_pagato and sca_data_pag. Then, if the row was open
                // and not yet posted (sca_cont 0), it builds and inserts a PNotaDb entry for the
                // payment, and finally rewrites the row as posted and paid.
                case DbMessage.DB_CONTAB:
                    // Aggiorna la scadenza
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref sca, "admin.scadenze", "WHERE sca_relaz = ? AND sca_num = ?", ExcludeFields);
                    cmd.Parameters.Add("@rel", OdbcType.SmallInt).Value = sca.sca_relaz;
                    cmd.Parameters.Add("@num", OdbcType.Int).Value = sca.sca_num;
                    cmd.ExecuteNonQuery();

                    // Genera la prima nota di pagamento, se richiesto
                    if ((oldSca.sca_pagato == 0) && (sca.sca_cont == 0))
                    {
                        // This is always true on the posting path, because the check above
                        // required a date and only the reversing branch clears it.
                        if (sca.sca_data_pag != null)
                        {
                            // Blank della prima nota
                            PNotaDb pNota = new PNotaDb();
                            // Starts from a blank entry so that number and defaults come from
                            // PNotaDb; the fields below overwrite only what the causale and the
                            // row provide.
                            PNotaDb.Blank(ref cmd, ref pNota);

                            // Gestisce il movimento in modo diverso a seconda della relazione
                            if (sca.sca_relaz == 1)
                            {
                                // Cerca la causale di pagamento per fornitori
                                CauContDb cau = new CauContDb();

                                // The causale code comes from the company options; a code of 0 or
                                // a missing causale stops the posting before anything is inserted.
                                if (DbUtils.GetImpoOptions().dit_con_pagam == 0 ||
                                    !CauContDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_con_pagam, ref cau))
                                {
                                    throw new RsaException(RsaException.CauPagMsg, RsaException.CauPagErr);
                                }

                                // Verifica che la causale non sia errata
                                if (cau.cac_reg != 1)
                                {
                                    // The checks require a causale with cac_reg 1, relation 1 and
                                    // cac_iva and cac_riv both 0; anything else is rejected with
                                    // its own error.
                                    throw new RsaException(RsaException.Registro_1Msg, RsaException.Registro_1Err);
                                }

                                if (cau.cac_cli_for != 1)
                                {
                                    throw new RsaException(RsaException.RelForMsg, RsaException.RelForErr);
                                }

                                if (cau.cac_iva != 0)
                                {
                                    throw new RsaException(RsaException.NoIvaMsg, RsaException.NoIvaErr);
                                }

                                if (cau.cac_riv != 0)
                                {
                                    throw new RsaException(RsaException.NoRivMsg, RsaException.NoRivErr);
                                }

                                // Usa i dati della causale
                                pNota.pno_sez = sca.sca_sez;
                                pNota.pno_cau = cau.cac_codice;
                                pNota.pno_des_cau = cau.cac_desc;
                                pNota.pno_reg = cau.cac_reg;
                                pNota.pno_cau_iva = cau.cac_iva;
                                pNota.pno_rel = cau.cac_cli_for;
                                pNota.pno_doc = sca.sca_fattura;
                                pNota.pno_data_doc = sca.sca_data_fattura;
                                pNota.pno_cli_for = sca.sca_cli_for;
                                pNota.pno_mese_iva = "C";   // in corso
                                pNota.pno_pag = sca.sca_pag;

                                // Imposta le righe
                                var rows = pNota.row_list;
                                // Map fills the entry's row list from the causale; the loop below
                                // then completes those rows in place.
                                PNotaRowDb.Map(cau, ref rows);

                                foreach (PNotaRowDb row in pNota.row_list)
                                {
                                    // Le righe senza mastro non sono usate dalla causale
                                    if (row.row_mas == 0)
                                    {
                                        continue;
                                    }

                                    // Rows whose mastro equals the configured customer or supplier
                                    // mastro get their conto from that record and use the code in
                                    // pno_cli_for as sottoconto.
                                    if ((row.row_mas == DbUtils.GetImpoOptions().dit_mas_cli) ||
                                         (row.row_mas == DbUtils.GetImpoOptions().dit_mas_for))
                                    {
                                        // Conto indicato dal mastro, di Clienti o Fornitori
                                        if (row.row_mas == DbUtils.GetImpoOptions().dit_mas_cli)
                                        {
                                            var clie = new ClientiDb();
                                            ClientiDb.Search(ref cmd, pNota.pno_cli_for, ref clie);
                                            row.row_con = ClientiDb.GetConto(clie);
                                        }
                                        else
                                        {
                                            var forn = new FornitoriDb();
                                            FornitoriDb.Search(ref cmd, pNota.pno_cli_for, ref forn);
                                            row.row_con = FornitoriDb.GetConto(forn);
                                        }
                                        row.row_sot = pNota.pno_cli_for;
                                    }

                                    // Imposta importi e totali
                                    switch (row.row_tipo)
                                    {
                                        // Each D or A row gets the full sca_importo and adds it to
                                        // the matching total. For example, one D row and one A row
                                        // of 500 give pno_dare 500, pno_avere 500 and pno_tot_squ
                                        // 0.
                                        case "D":
                                            row.row_importo = sca.sca_importo;
                                            pNota.pno_dare += sca.sca_importo;
                                            break;

                                        case "A":
                                            row.row_importo = sca.sca_importo;
                                            pNota.pno_avere += sca.sca_importo;
                                            break;
                                    }
                                }

                                // Left as the difference, so a causale with unequal D and A rows
                                // leaves a non-zero total here.
                                pNota.pno_tot_squ = pNota.pno_dare - pNota.pno_avere;
                            }
                            else
                            {
                                // Cerca la causale di pagamento per clienti
                                CauContDb cau = new CauContDb();

                                // Customer payments normally use the dit_con_inc causale; the
                                // three types checked below switch to dit_con_effetti.
                                bool usaIncasso = true;

                                if (sca.sca_tipo_pag == 2)          // Rimessa diretta
                                {
                                    usaIncasso = false;
                                }

                                if (sca.sca_tipo_pag == 3)          // RiBa
                                {
                                    usaIncasso = false;
                                }

                                if (sca.sca_tipo_pag == 4)          // RID
                                {
                                    usaIncasso = false;
                                }

                                if (usaIncasso)
                                {
                                    if (DbUtils.GetImpoOptions().dit_con_inc == 0 ||
                                        !CauContDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_con_inc, ref cau))
                                    {
                                        throw new RsaException(RsaException.CauIncMsg, RsaException.CauIncErr);
                                    }
                                }
                                else
                                {
                                    if (DbUtils.GetImpoOptions().dit_con_effetti == 0 ||
                                        !CauContDb.Search(ref cmd, DbUtils.GetImpoOptions().dit_con_effetti, ref cau))
                                    {
                                        throw new RsaException(RsaException.CauIncMsg, RsaException.CauIncErr);
                                    }
                                }

                                // Verifica la malformazione della causale
                                if (cau.cac_reg != 1)
                                {
                                    throw new RsaException(RsaException.Registro_1Msg, RsaException.Registro_1Err);
                                }

                                if (cau.cac_cli_for != 0)
                                {
                                    // Mirror of the supplier branch, except that the causale must
                                    // have relation 0.
                                    throw new RsaException(RsaException.RelCliMsg, RsaException.RelCliErr);
                                }

                                if (cau.cac_iva != 0)
                                {
                                    throw new RsaException(RsaException.NoIvaMsg, RsaException.NoIvaErr);
                                }

                                if (cau.cac_riv != 0)
                                {
                                    throw new RsaException(RsaException.NoRivMsg, RsaException.NoRivErr);
                                }

                                // Usa i dati della causale
                                pNota.pno_sez = sca.sca_sez;
                                pNota.pno_cau = cau.cac_codice;
                                pNota.pno_des_cau = cau.cac_desc;
                                pNota.pno_reg = cau.cac_reg;
                                pNota.pno_cau_iva = cau.cac_iva;
                                pNota.pno_rel = cau.cac_cli_for;
                                pNota.pno_doc = sca.sca_fattura;
                                pNota.pno_data_doc = sca.sca_data_fattura;
                                pNota.pno_cli_for = sca.sca_cli_for;
                                pNota.pno_mese_iva = "C";   // in corso

                                // Imposta le righe
                                var rows = pNota.row_list;
                                // Same row completion as in the supplier branch, with pno_cli_for
                                // holding the customer code.
                                PNotaRowDb.Map(cau, ref rows);

                                foreach (PNotaRowDb row in pNota.row_list)
                                {
                                    // Le righe senza mastro non sono usate dalla causale
                                    if (row.row_mas == 0)
                                    {
                                        continue;
                                    }

                                    if ((row.row_mas == DbUtils.GetImpoOptions().dit_mas_cli) ||
                                         (row.row_mas == DbUtils.GetImpoOptions().dit_mas_for))
                                    {
                                        // Conto indicato dal mastro, di Clienti o Fornitori
                                        if (row.row_mas == DbUtils.GetImpoOptions().dit_mas_cli)
                                        {
                                            var clie = new ClientiDb();
                                            ClientiDb.Search(ref cmd, pNota.pno_cli_for, ref clie);
                                            row.row_con = ClientiDb.GetConto(clie);
                                        }
                                        else
                                        {
                                            var forn = new FornitoriDb();
                                            FornitoriDb.Search(ref cmd, pNota.pno_cli_for, ref forn);
                                            row.row_con = FornitoriDb.GetConto(forn);
                                        }
                                        row.row_sot = pNota.pno_cli_for;
                                    }

                                    // Imposta importi e totali
                                    switch (row.row_tipo)
                                    {
                                        case "D":
                                            row.row_importo = sca.sca_importo;
                                            pNota.pno_dare += sca.sca_importo;
                                            break;

                                        case "A":
                                            row.row_importo = sca.sca_importo;
                                            pNota.pno_avere += sca.sca_importo;
                                            break;
                                    }
                                }

                                pNota.pno_tot_squ = pNota.pno_dare - pNota.pno_avere;
                            }

                            // The cast cannot fail, because both earlier checks require a non-null
                            // sca_data_pag on this path.
                            pNota.pno_data = (DateTime)sca.sca_data_pag;
                            // Inserted on the same command, so it runs in whatever transaction the
                            // caller opened on it.
                            PNotaDb.Write(ref cmd, DbMessage.DB_INSERT, ref pNota, ref obj);

                            // Imposta totalmente pagata la scadenza
                            sca.sca_cont = 1;
                            sca.sca_pagato = 1;

                            // Aggiorna la scadenza
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_REWRITE, ref sca, "admin.scadenze", "WHERE sca_relaz = ? AND sca_num = ?", ExcludeFields);
                            cmd.Parameters.Add("@rel", OdbcType.SmallInt).Value = sca.sca_relaz;
                            cmd.Parameters.Add("@num", OdbcType.Int).Value = sca.sca_num;
                            // Stores sca_cont 1 and sca_pagato 1, so a second DB_CONTAB on this
                            // row takes the reversing branch and does not post again.
                            cmd.ExecuteNonQuery();
                        }
                    }

                    // Reloads after either outcome so that sca_last_update and the other stored
                    // values return to the caller.
                    Reload(ref cmd, ref sca, joined);
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Parameters are cleared first, because nothing here comes from SqlCommand and
                    // earlier calls may have left values on cmd.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.scadenze WHERE sca_relaz = ? AND sca_num = ?");

                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@rel", OdbcType.SmallInt).Value = sca.sca_relaz;
                    cmd.Parameters.Add("@num", OdbcType.Int).Value = sca.sca_num;
                    cmd.ExecuteNonQuery();
                    break;

                // Accepted without any SQL. It still passes through the checks that apply to it
                // above.
                case DbMessage.DB_RIMUOVI:
                    break;
            }
        }

        // Generazione delle scadenze a partire dai dati passati
        public static void GenScadenze(ref OdbcCommand cmd, ref FattureDb fat)
        {
            // Determina se occorre gestire le scadenze
            bool genScad = false;
            // Becomes -1 for credit notes. All amounts are computed as positive and the sign is
            // applied to each rate just before it is netted and inserted.
            int sign = 1;
            // The twelve date and amount slots on the document are cleared first, so rates that
            // are not generated this time leave them empty.
            fat.fat_sca_0 = null;
            fat.fat_sca_1 = null;
            fat.fat_sca_2 = null;
            fat.fat_sca_3 = null;
            fat.fat_sca_4 = null;
            fat.fat_sca_5 = null;
            fat.fat_sca_6 = null;
            fat.fat_sca_7 = null;
            fat.fat_sca_8 = null;
            fat.fat_sca_9 = null;
            fat.fat_sca_10 = null;
            fat.fat_sca_11 = null;
            fat.fat_sca_imp_0 = 0;
            fat.fat_sca_imp_1 = 0;
            fat.fat_sca_imp_2 = 0;
            fat.fat_sca_imp_3 = 0;
            fat.fat_sca_imp_4 = 0;
            fat.fat_sca_imp_5 = 0;
            fat.fat_sca_imp_6 = 0;
            fat.fat_sca_imp_7 = 0;
            fat.fat_sca_imp_8 = 0;
            fat.fat_sca_imp_9 = 0;
            fat.fat_sca_imp_10 = 0;
            fat.fat_sca_imp_11 = 0;

            int i;

            // Decimal places used for rate rounding and for zero tests: 0 places unless dit_anno
            // is 2002 or later, then 2.
            i = 0;

            if (DbUtils.GetImpoOptions().dit_anno >= 2002)
                i = 2;

            // Only types 0, 4, 5 and 10, and type 13 when dit_mov_fpf is set, produce rows; the
            // two checks after them can still cancel generation.
            if (fat.fat_tipo == 0)
                genScad = true;

            if (fat.fat_tipo == 4)
                genScad = true;

            if (fat.fat_tipo == 5)
                genScad = true;

            if (fat.fat_tipo == 10)
                genScad = true;

            if ((fat.fat_tipo == 13) && DbUtils.GetImpoOptions().dit_mov_fpf)
                genScad = true;

            if (fat.fat_ungen_scad)
                genScad = false;

            // A type 10 document with fat_rel 0 never produces rows.
            if ((fat.fat_tipo == 10) && (fat.fat_rel == 0))
                genScad = false;

            if (!genScad)
            {
                return;
            }

            // At this point generation is needed, so a document with no payment code is an error.
            if (fat.fat_pag == 0)
            {
                if (!genScad)
                {
                    return;
                }

                throw new RsaException(RsaException.PagamentiMsg, RsaException.PagamentiErr);
            }

            // Determina se si tratta di scadenze delle autofatture
            short au_scad = 0;

            // Type 10 documents produce rows under relation 1, everything else under relation 0.
            // The same value goes to Blank below, so the new rows match the ones searched here.
            if (fat.fat_tipo == 10)
            {
                au_scad = 1;
            }

            // Cerca le scadenze esistenti
            List<ScadenzeDb> scaList = new List<ScadenzeDb>();

            // Reads every existing row of this document in the current year, without locking. Rows
            // still present here are typically the paid ones, because UnGenScadenze deletes only
            // the unpaid rows.
            cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.scadenze WHERE sca_relaz = ? AND sca_anno = ? AND sca_tipo_fat = ? AND sca_cod_fat = ? " + DbUtils.GetLockString(LockType.LOCK_TYPE_NONE).Trim());

            cmd.Parameters.Clear();
            cmd.Parameters.Add("@rel", OdbcType.SmallInt).Value = au_scad;
            cmd.Parameters.Add("@anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
            cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = fat.fat_tipo;
            cmd.Parameters.Add("@num", OdbcType.Int).Value = fat.fat_n_doc;

            OdbcDataReader reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var letta = new ScadenzeDb();
                DbUtils.SqlRead(ref reader, ref letta, ExcludeFields);
                scaList.Add(letta);
            }

            reader.Close();

            double totPagato = 0;
            // Only paid rows are examined. Their customer and destination must still match the
            // document, their amounts add up to totPagato, and their document date and total
            // follow the document.
            foreach (ScadenzeDb pagata in scaList)
            {
                // Verifica se siamo nel corso di un aggiornamento con scadenze saldate
                if (pagata.sca_pagato == 1)
                {
                    // Allert: aggiornamento con scadenze pagate, non si può
                    if (pagata.sca_cli_for != fat.fat_inte)
                    {
                        throw new RsaException(RsaException.CambioCliMsg, RsaException.CambioCliErr);
                    }

                    if (pagata.sca_dst != fat.fat_dest && fat.fat_rel_des)
                    {
                        throw new RsaException(RsaException.CambioDstMsg, RsaException.CambioDstErr);
                    }

                    // totPagato is later subtracted from the new rates. For example, 300 already
                    // paid reduces a first rate of 553.33 to 253.33.
                    totPagato += pagata.sca_importo;

                    var updated = false;
                    if (pagata.sca_data_fattura != fat.fat_d_doc)
                    {
                        updated = true;
                        pagata.sca_data_fattura = fat.fat_d_doc;
                    }

                    // The total is refreshed only when the difference does not pass TestIfZero at
                    // two places, which avoids rewrites for rounding noise.
                    if (!(pagata.sca_tot_fat - fat.fat_tot_pagare).TestIfZero(2))
                    {
                        updated = true;
                        pagata.sca_tot_fat = fat.fat_tot_pagare;
                    }

                    // Each changed paid row is updated at once on the same command, before any new
                    // row is inserted.
                    if (updated)
                    {
                        var upd = pagata;
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref upd, "admin.scadenze", "WHERE sca_relaz = ? AND sca_num = ?", ExcludeFields);
                        cmd.Parameters.Add("@rel", OdbcType.SmallInt).Value = upd.sca_relaz;
                        cmd.Parameters.Add("@num", OdbcType.Int).Value = upd.sca_num;
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            // Per le note di credito inverte il segno
            if (fat.fat_credito == 1)
            {
                sign = -1;
            }

            // Acquisisce le informazioni sul pagamento
            var pag = new PagamentiDb();
            var sca = new ScadenzeDb();

            // This lookup fails for a missing record, while the fat_pag 0 case was already
            // rejected above.
            if (!PagamentiDb.Search(ref cmd, fat.fat_pag, ref pag))
            {
                throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
            }

            // Converte nel caso di pagamento a vista, per fare le scadenze
            if (pag.pag_rate == 0)
            {
                // A payment with 0 rates is treated as one rate, so a single row is still
                // produced.
                pag.pag_rate = 1;
            }

            int rate = pag.pag_rate;

            // Effettua un blank mirato della scadenza
            if (fat.fat_tipo == 10)
            {
                // Blank gives the first free number for the relation and default values; the
                // settings below override them for every rate of this run.
                Blank(ref cmd, ref sca, 1);
            }
            else
            {
                Blank(ref cmd, ref sca, 0);
            }

            // Impostazioni preliminari della scadenza
            sca.sca_age = fat.fat_age;
            sca.sca_tipo_pag = pag.pag_tipo_pag;
            sca.sca_anno = DbUtils.GetImpoOptions().dit_anno;
            sca.sca_tipo_fat = fat.fat_tipo;
            sca.sca_cod_fat = fat.fat_n_doc;
            sca.sca_cli_for = fat.fat_inte;

            // Without fat_rel_des the destination stays at the value set by Blank.
            if (fat.fat_rel_des)
            {
                sca.sca_dst = fat.fat_dest;
            }

            sca.sca_data_fattura = fat.fat_d_doc;
            sca.sca_emessa = fat.fat_d_doc;
            sca.sca_pag = fat.fat_pag;
            sca.sca_ban = fat.fat_ban;
            sca.sca_sez = fat.fat_sez;
            sca.sca_pagato = 0;
            sca.sca_rate_tot = (short)pag.pag_rate;
            sca.sca_data_pag = null;
            sca.sca_tot_fat = fat.fat_tot_fattura;

            var num_doc = "";
            // Builds the document number text from type, number, register and date into num_doc.
            FattureExtensions.GetDecoratedNumDoc(fat.fat_tipo, fat.fat_n_doc, fat.fat_registro, fat.fat_d_doc, ref num_doc);
            sca.sca_fattura = num_doc;

            // Types without a case here, such as 13, keep the description that Blank left.
            switch (fat.fat_tipo)
            {
                case 0:
                case 4:
                    sca.sca_desc = fat.fat_credito == 1 ? "NOTA DI CREDITO" : "FATTURA";
                    break;

                case 5:
                    sca.sca_desc = "RICEVUTA FISCALE";
                    break;

                case 10:
                    sca.sca_desc = "AUTOFATTURA";
                    break;
            }

            // Interprete delle partite attive
            string[] mm = new string[3];
            short[] mn = new short[3];

            // Up to three month names from the payment terms mark months in which no rate may
            // fall; they are matched after upper-casing and trimming.
            mm[0] = pag.pag_mese1.ToUpper().Trim();
            mm[1] = pag.pag_mese2.ToUpper().Trim();
            mm[2] = pag.pag_mese3.ToUpper().Trim();

            // -1 never equals a DateTime month, which is always 1 to 12, so an empty or
            // unrecognised name excludes no month.
            mn[0] = -1;
            mn[1] = -1;
            mn[2] = -1;

            for (int q = 0; q < 3; q++)
            {
                if (mm[q] == "GENNAIO")
                {
                    mn[q] = 1;
                }
                else if (mm[q] == "FEBBRAIO")
                {
                    mn[q] = 2;
                }
                else if (mm[q] == "MARZO")
                {
                    mn[q] = 3;
                }
                else if (mm[q] == "APRILE")
                {
                    mn[q] = 4;
                }
                else if (mm[q] == "MAGGIO")
                {
                    mn[q] = 5;
                }
                else if (mm[q] == "GIUGNO")
                {
                    mn[q] = 6;
                }
                else if (mm[q] == "LUGLIO")
                {
                    mn[q] = 7;
                }
                else if (mm[q] == "AGOSTO")
                {
                    mn[q] = 8;
                }
                else if (mm[q] == "SETTEMBRE")
                {
                    mn[q] = 9;
                }
                else if (mm[q] == "OTTOBRE")
                {
                    mn[q] = 10;
                }
                else if (mm[q] == "NOVEMBRE")
                {
                    mn[q] = 11;
                }
                else if (mm[q] == "DICEMBRE")
                {
                    mn[q] = 12;
                }
            }

            // Default start date; the three named methods below override it, and any other value
            // of pag_tipo_scadenza keeps the document date unchanged.
            sca.sca_data = fat.fat_d_doc;

            if (pag.pag_tipo_scadenza.ToUpper().Trim() == "DATA FATTURA")
            {
                sca.sca_data = fat.fat_d_doc;
                sca.sca_data = sca.sca_data.Value.AddDays(pag.pag_inizio);
            }
            else if (pag.pag_tipo_scadenza.ToUpper().Trim() == "DATA DIVERSA")
            {
                // Uses the alternative document date when one is present and falls back to the
                // document date when it is not; pag_inizio days are added in both cases.
                if (fat.fat_d_diversa != null)
                {
                    sca.sca_data = fat.fat_d_diversa;
                    sca.sca_data = sca.sca_data.Value.AddDays(pag.pag_inizio);
                }
                else
                {
                    sca.sca_data = fat.fat_d_doc;
                    sca.sca_data = sca.sca_data.Value.AddDays(pag.pag_inizio);
                }
            }
            else if (pag.pag_tipo_scadenza.ToUpper().Trim() == "FINE MESE")
            {
                DateTime dnew;

                // Start from the first day of the month after the document month, using the year
                // from dit_anno; December rolls over to January of the next year.
                if (fat.fat_d_doc.Month >= 12)
                {
                    dnew = new DateTime(DbUtils.GetImpoOptions().dit_anno + 1, 1, 1);
                }
                else
                {
                    dnew = new DateTime(DbUtils.GetImpoOptions().dit_anno, fat.fat_d_doc.Month + 1, 1);
                }

                sca.sca_data = dnew;
                // pag_inizio minus one day is added to that first day. For example, a March
                // document with pag_inizio 30 gives 1 April plus 29 days, which is 30 April.
                sca.sca_data = sca.sca_data.Value.AddDays(pag.pag_inizio - 1);
                // Here AdaptData may move the date to a month end. For example, 30 April has day
                // over 27 and becomes 30 April, the day before 1 May, while 30 May would become 31
                // May.
                sca.sca_data = AdaptData(pag, sca.sca_data.Value);      // Fine mese se necessario
            }

            double vat_to_subtract = 0;

            // Stamp duty is added only when fat_bolli is non-zero, and then the effective amount
            // fat_bolli_eff is used.
            if (fat.fat_bolli != 0)
                vat_to_subtract += fat.fat_bolli_eff;

            double vat_included = fat.fat_tot_iva;

            // Taxable amount payable: the net total plus charges, minus deductions. With split
            // payment the VAT is removed again below.
            double vts = fat.fat_tot_netto + fat.fat_varie + fat.fat_imballo;
            vts += fat.fat_inc_eff + fat.fat_art15 - fat.fat_abbuoni - fat.fat_anticipo - fat.fat_omaggi;

            // With split payment the VAT is subtracted here and added back as vat_included below,
            // so it cancels. For example, net 1000 with VAT 220 gives total_doc 1000.
            if (fat.fat_split_payment)
                vts -= fat.fat_tot_iva;

            // Fund contributions are added, while withholding tax, Enasarco and other deductions
            // are subtracted from the amount to split.
            vts += fat.fat_cassa - fat.fat_ritenuta_acconto - fat.fat_totale_enasarco - fat.fat_detrazioni;

            double total_doc;
            // Type 5 documents and documents with fat_scorporo set use fat_tot_pagare directly
            // instead of the sum built above.
            if (fat.fat_tipo != 5 && fat.fat_scorporo == 0)
            {
                total_doc = vat_to_subtract + vts + vat_included;
            }
            else
            {
                total_doc = fat.fat_tot_pagare;
            }

            // A zero or negative total produces no rows. The updates to paid rows made above are
            // still kept.
            if ((total_doc <= 0) || (rate <= 0))
            {
                return;
            }

            // Eccezioni per RiBa
            if (pag.pag_tratta_1 == 1)
            {
                // An extra rate is added when pag_tratta_1 is set. For example, 3 rates become 4,
                // with the first one carrying only the VAT.
                rate++;         // RiBa di spese bancarie (in più)
            }

            double importoRata;
            double acconto;   // acconto ( o 1)
            double saldo;    // saldo   (n)

            // With pag_tratta_0 set, the total is split evenly and the VAT is not treated apart.
            // For example, 1220 in 3 rates gives 406.67, 406.67 and a last rate of 406.66.
            if (pag.pag_tratta_0 == 1)
            {
                // Eliminazione dell'IVA
                importoRata = Math.Round(total_doc / rate, i, MidpointRounding.AwayFromZero);
                acconto = importoRata;
            }
            else
            {
                if (pag.pag_tratta_1 == 1)
                {
                    if (rate > 1)
                    {
                        // Lascia l'IVA sulla prima rata incrementando il numero di rate
                        acconto = vat_included;
                        // The first rate is the VAT alone and the rest is split over the other
                        // rates. For example, total 1220 with VAT 220 and rate 4 gives 220,
                        // 333.33, 333.33 and a last rate of 333.34.
                        importoRata = Math.Round((total_doc - vat_included) / (rate - 1), i, MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        importoRata = Math.Round(total_doc / rate, i, MidpointRounding.AwayFromZero);
                        acconto = importoRata;
                    }
                }
                else
                {
                    // Lascia l'IVA sulla prima rata e divide il resto in number rate.
                    importoRata = Math.Round((total_doc - vat_included) / rate, i, MidpointRounding.AwayFromZero);
                    // The default split puts the VAT on top of the first rate. For example, 1220
                    // with VAT 220 in 3 rates gives 553.33, 333.33 and 333.34.
                    acconto = importoRata + vat_included;
                }
            }

            // The last rate takes whatever is left after the first rate and the rounded middle
            // rates, so the rates always add up exactly to total_doc.
            if (rate == 1)
            {
                saldo = total_doc;
            }
            else if (rate == 2)
                saldo = total_doc - acconto;
            else
                saldo = total_doc - acconto - (importoRata * (rate - 2));

            // rn counts the rates from 1 to rate, while ii, set to rn-1 in the loop header, is the
            // 0-based index that chooses the document slot and the rate number.
            var rn = 1;
            int ii;
            for (ii = rn - 1; rn <= rate; rn++)
            {
                // Only the last rate gets sca_tipo_1 set; every other rate gets sca_tipo_0 set.
                sca.sca_tipo_0 = 0;
                sca.sca_tipo_1 = 0;
                sca.sca_importo = importoRata;

                // The first rate carries acconto and the last carries saldo; all others keep
                // importoRata. With a single rate the first branch gives acconto, the amount of
                // that first rate.
                if (rn == 1)
                {
                    sca.sca_importo = acconto;
                }
                else if (rn == rate)
                {
                    sca.sca_importo = saldo;
                }

                if (rn == rate)
                {
                    sca.sca_tipo_1 = 1;
                }
                else
                {
                    sca.sca_tipo_0 = 1;
                }

                // The month-end rule is applied to every rate date before the excluded-month
                // check.
                sca.sca_data = AdaptData(pag, sca.sca_data.Value);

                // Cerchiamo di avvicinarci ad un giorno logico di pagamento
                while ((sca.sca_data.Value.Month == mn[0]) || (sca.sca_data.Value.Month == mn[1]) || (sca.sca_data.Value.Month == mn[2]))
                {
                    // While the date falls in an excluded month it moves forward by the payment
                    // period, with the month-end rule applied again, or by single days when the
                    // period is 0.
                    if (pag.pag_periodicita != 0)
                    {
                        sca.sca_data = sca.sca_data.Value.AddDays(pag.pag_periodicita);
                        sca.sca_data = AdaptData(pag, sca.sca_data.Value);
                    }
                    else
                    {
                        sca.sca_data = sca.sca_data.Value.AddDays(1);
                    }
                }

                // Only the first twelve rates are copied back to the document's date and amount
                // slots; later rates are inserted but not recorded on the document.
                if (ii < 12)
                {
                    switch (ii)
                    {
                        case 0:
                            fat.fat_sca_0 = sca.sca_data;
                            fat.fat_sca_imp_0 = sca.sca_importo;
                            break;

                        case 1:
                            fat.fat_sca_1 = sca.sca_data;
                            fat.fat_sca_imp_1 = sca.sca_importo;
                            break;

                        case 2:
                            fat.fat_sca_2 = sca.sca_data;
                            fat.fat_sca_imp_2 = sca.sca_importo;
                            break;

                        case 3:
                            fat.fat_sca_3 = sca.sca_data;
                            fat.fat_sca_imp_3 = sca.sca_importo;
                            break;

                        case 4:
                            fat.fat_sca_4 = sca.sca_data;
                            fat.fat_sca_imp_4 = sca.sca_importo;
                            break;

                        case 5:
                            fat.fat_sca_5 = sca.sca_data;
                            fat.fat_sca_imp_5 = sca.sca_importo;
                            break;

                        case 6:
                            fat.fat_sca_6 = sca.sca_data;
                            fat.fat_sca_imp_6 = sca.sca_importo;
                            break;

                        case 7:
                            fat.fat_sca_7 = sca.sca_data;
                            fat.fat_sca_imp_7 = sca.sca_importo;
                            break;

                        case 8:
                            fat.fat_sca_8 = sca.sca_data;
                            fat.fat_sca_imp_8 = sca.sca_importo;
                            break;

                        case 9:
                            fat.fat_sca_9 = sca.sca_data;
                            fat.fat_sca_imp_9 = sca.sca_importo;
                            break;

                        case 10:
                            fat.fat_sca_10 = sca.sca_data;
                            fat.fat_sca_imp_10 = sca.sca_importo;
                            break;

                        case 11:
                            fat.fat_sca_11 = sca.sca_data;
                            fat.fat_sca_imp_11 = sca.sca_importo;
                            break;
                    }
                }

                // The sign is applied after the slots are filled, so the document slots always
                // hold positive amounts, even for credit notes.
                sca.sca_importo = sca.sca_importo * sign;

                // Lo storno ora va fatto nel senso contrario
                // altrimenti con le fatture d'acconto restano in minus
                if (!totPagato.TestIfZero(i))
                {
                    // Amounts already paid are taken off the first rates in order. For example,
                    // 300 paid against a first rate of 200 gives 0 and leaves 100 to take from the
                    // next rate.
                    if (totPagato > 0 && sca.sca_importo > 0)
                    {
                        if (sca.sca_importo >= totPagato)
                        {
                            sca.sca_importo -= totPagato;
                            totPagato = 0;
                        }
                        else
                        {
                            totPagato -= sca.sca_importo;
                            sca.sca_importo = 0;
                        }
                    }

                    // The same netting for credit notes, where both values are negative. For
                    // example, -553.33 with -300 paid becomes -253.33, and -200 with -300 becomes
                    // 0, leaving -100.
                    if (totPagato < 0 && sca.sca_importo < 0)
                    {
                        if (Math.Abs(sca.sca_importo) >= Math.Abs(totPagato))
                        {
                            sca.sca_importo -= totPagato;
                            totPagato = 0;
                        }
                        else
                        {
                            totPagato -= sca.sca_importo;
                            sca.sca_importo = 0;
                        }
                    }
                }

                // The rate number is set even when the amount is zero and the row is skipped, so
                // the numbers of later rates keep their position.
                sca.sca_rata_num = (short)(ii + 1);
                // Rates fully covered by earlier payments are not inserted.
                if (!sca.sca_importo.TestIfZero(i))
                {
                    // A duplicate key raises the number and tries again; any other ODBC error
                    // aborts the generation, leaving any rows already inserted on the command.
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref sca, "admin.scadenze", null, ExcludeFields);
                            cmd.ExecuteNonQuery();
                            break;
                        }
                        catch (OdbcException e)
                        {
                            if (!DbUtils.IsDupKeyErr(e))
                            {
                                throw;
                            }

                            sca.sca_num++;
                        }
                    }

                    // After a successful insert the number moves on, so the next rate starts from
                    // a number not used by this run.
                    sca.sca_num++;
                }

                ii++;
                // The next rate starts one period after this rate's final date, after any moves
                // out of excluded months.
                sca.sca_data = sca.sca_data.Value.AddDays(pag.pag_periodicita);
            }

            // Scadenze di storno per scaglioni negativi
            if (!totPagato.TestIfZero(i))
            {
                // Any paid amount still not absorbed becomes one extra row with the opposite
                // amount, dated on the document date; the other fields are those of the last rate.
                sca.sca_data = fat.fat_d_doc;
                sca.sca_importo = -totPagato;

                while (true)
                {
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref sca, "admin.scadenze", null, ExcludeFields);
                        cmd.ExecuteNonQuery();
                        break;
                    }
                    catch (OdbcException e)
                    {
                        if (!DbUtils.IsDupKeyErr(e))
                        {
                            throw;
                        }

                        sca.sca_num++;
                    }
                }
            }
        }

        // Metodo di supporto per il calcolo degli importi
        public static DateTime AdaptData(PagamentiDb pag, DateTime data)
        {
            // Dates change only under the FINE MESE method, and then only for single-rate terms or
            // for a period of exactly 30 days.
            if (pag.pag_tipo_scadenza.ToUpper().Trim() != "FINE MESE")
            {
                return data;
            }

            if ((pag.pag_rate > 1) && (pag.pag_periodicita != 30))
            {
                return data;
            }

            DateTime? dnew;

            // Days 28 to 31 move to the last day of their own month. For example, 29 January gives
            // 1 February minus one day, which is 31 January, and December rolls over through 1
            // January.
            if (data.Day > 27)
            {
                dnew = data.Month < 12
                    ? new DateTime(data.Year, data.Month + 1, 1)
                    : new DateTime(data.Year + 1, 1, 1);
            }
            else if (data.Day < 4)
            {
                // Days 1 to 3 move back to the last day of the previous month. For example, 2
                // March gives 1 March minus one day, which is the end of February.
                dnew = new DateTime(data.Year, data.Month, 1);
            }
            else
            {
                return data;
            }

            // Both cases build the first day of a month and step back one day, so the length of
            // the month and leap years come from DateTime.
            dnew = dnew.Value.AddDays(-1);

            return dnew.Value;
        }

        // Eliminazione delle scadenze
        public static void UnGenScadenze(ref OdbcCommand cmd, FattureDb fat)
        {
            // Relation 1 for type 10 and type 14 documents and 0 otherwise. It must match the
            // relation the rows were generated under, or nothing is deleted.
            short au_scad = 0;

            if (fat.fat_tipo == 10)
            {
                au_scad = 1;
            }

            if (((fat.fat_tipo == 10) && (fat.fat_rel == 1)) || (fat.fat_tipo == 14))
            {
                au_scad = 1;
            }

            // Deletes only the open rows of this document in the current year; paid rows stay and
            // are netted by the next GenScadenze run.
            cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.scadenze WHERE sca_relaz = ? AND sca_anno = ? AND sca_tipo_fat = ? AND sca_cod_fat = ? AND sca_pagato = 0");

            cmd.Parameters.Clear();
            cmd.Parameters.Add("@rel", OdbcType.SmallInt).Value = au_scad;
            cmd.Parameters.Add("@anno", OdbcType.Int).Value = DbUtils.GetImpoOptions().dit_anno;
            cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = fat.fat_tipo;
            cmd.Parameters.Add("@num", OdbcType.Int).Value = fat.fat_n_doc;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Open balance of one customer or supplier: unpaid scadenze amounts plus the dsp_totale of
        /// scapaghe rows whose dsp_parked is non-zero. For example, 300 and 150 give 450.
        /// </summary>
        public static double CalcolaSaldoScadenze(ref OdbcCommand cmd, short rel, int codice)
        {
            // Starts at 0, so a party with no rows in either table returns 0.
            double totale = 0;

            // Scadenze aperte
            cmd.CommandText = DbUtils.QueryAdapt("SELECT SUM(sca_importo) AS importo FROM admin.scadenze WHERE sca_relaz = ? AND sca_cli_for = ? AND sca_pagato = 0");

            cmd.Parameters.Clear();
            cmd.Parameters.Add("rel", OdbcType.SmallInt).Value = rel;
            cmd.Parameters.Add("cod", OdbcType.Int).Value = codice;
            // SUM over no rows returns one NULL row; the IsDBNull check skips it, so that case
            // adds nothing.
            OdbcDataReader reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                if (!reader.IsDBNull(reader.GetOrdinal("importo")))
                {
                    totale += reader.GetDouble(reader.GetOrdinal("importo"));
                }
            }

            reader.Close();

            // Scapaghe aperte
            cmd.CommandText = DbUtils.QueryAdapt("SELECT SUM(dsp_totale) AS importo FROM admin.scapaghe WHERE dsp_relaz = ? AND dsp_clifor = ? AND dsp_parked <> 0");

            // Parameters are cleared and added again for the second query. The markers are
            // positional, so relation comes before code here as well.
            cmd.Parameters.Clear();
            cmd.Parameters.Add("rel", OdbcType.SmallInt).Value = rel;
            cmd.Parameters.Add("cod", OdbcType.Int).Value = codice;
            reader = cmd.ExecuteReader();

            while (reader.Read())
            {
                if (!reader.IsDBNull(reader.GetOrdinal("importo")))
                {
                    totale += reader.GetDouble(reader.GetOrdinal("importo"));
                }
            }

            reader.Close();

            return totale;
        }

        /// <summary>
        /// Reads sca again from its stored row and throws the deleted error when the row is gone.
        /// The key values are passed before Search resets sca, so the reset does not change the key
        /// being searched.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref ScadenzeDb sca, bool joined)
        {
            // Rilegge i dati di testata dal database
            if (!Search(ref cmd, sca.sca_relaz, sca.sca_num, ref sca, joined))
            {
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
            }
        }
    }
}
