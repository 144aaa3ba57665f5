/*
 * Stores box picking records in admin.prelebox, keyed by prl_codice. Search loads a record, and
 * can lock it for writing. Write checks the record against the invoice, its invoice row, the
 * article, the VAT code, the box and, when given, the lot. Before an update, delete or clear,
 * Write removes the warehouse movements tied to the record through their own Write path. Inserts
 * retry with the next code until no duplicate key is raised. Reload then reads the record again so
 * the caller gets the timestamp stored by the database.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using Serilog;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// One picking record from a box, with the database columns as properties.
    /// </summary>
    public class PrelieviBoxDb
    {
        // campi
        public int prl_codice { get; set; }
        public short prl_tipo { get; set; }
        public int prl_n_doc { get; set; }
        public DateTime? prl_d_ins { get; set; }
        public TimeSpan? prl_t_ins { get; set; }
        public string prl_art { get; set; }
        public string prl_desc { get; set; }
        public double prl_qta { get; set; }
        public int prl_box { get; set; }
        public string prl_lotto { get; set; }
        public int prl_origine { get; set; }
        public DateTime? prl_scadenza { get; set; }
        public int prl_partita { get; set; }
        public int prl_colli { get; set; }
        public bool prl_chiudi_ord { get; set; }
        public string prl_user { get; set; }
        public DateTime? prl_created_at { get; set; }
        public DateTime? prl_last_update { get; set; }
        public bool prl_sostituzione { get; set; }
        public int prl_anno { get; set; }
        public float prl_tara_imballo { get; set; }
        public float prl_tara_altre { get; set; }
        public double prl_tara { get; set; }

        /// <summary>
        /// DbUtils.Initialize takes a ref, so the reference is copied to a local first; this cannot
        /// be passed by ref.
        /// </summary>
        public PrelieviBoxDb()
        {
            PrelieviBoxDb self = this;
            DbUtils.Initialize(ref self);
        }

        // select for primary key

        public static Boolean Search(ref OdbcCommand cmd, int codice, ref PrelieviBoxDb prl, Boolean writeLock = false)
        {
            // Resets the caller's object before the lookup, so a missing record leaves it in its
            // default state.
            if (prl != null)
            {
                DbUtils.Initialize (ref prl);
            }

            // Code 0 is treated as found, and no query is run.
            if (codice == 0)
            {
                return true;
            }

            // Without a command, Search opens a temporary connection, calls itself once and closes
            // the connection.
            if (cmd == null)
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmdInt = new OdbcCommand() { Connection = conn };
                    Boolean result = Search(ref cmdInt, codice, ref prl, writeLock);
                    conn.Close();
                    return result;
                }
            }
            else
            {
                string commandSql = "SELECT * FROM admin.prelebox WHERE prl_codice = ?";
                if (writeLock)
                {
                    commandSql += DbUtils.GetSearchLockString();
                }
                cmd.CommandText = DbUtils.QueryAdapt(commandSql, 1, 0);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
                OdbcDataReader reader = cmd.ExecuteReader();
                // HasRows is read before the loop, so passing a null prl checks whether the record
                // exists without copying any data.
                Boolean hasRows = reader.HasRows;
                while (prl != null && reader.Read())
                {
                    DbUtils.SqlRead(ref reader, ref prl);
                }
                reader.Close();
                return hasRows;
            }
        }

        /// <summary>
        /// Validates and writes one record inside the caller's command and transaction. It also
        /// sets prl_tara to imballo × colli + altre, so 0.5 × 4 + 1 gives 3.0.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref PrelieviBoxDb prl, ref Object obj, Boolean joined = false)
        {
            // These objects are filled by the Search calls below and hold the related invoice,
            // row, article and VAT data.
            ArtAnagDb art = new ArtAnagDb();
            FattureDb fat = new FattureDb();
            FatRowDb row = new FatRowDb();
            CodivaDb iva = new CodivaDb();

            // Trims the record first, so the checks and the SQL work on trimmed values.
            DbUtils.Trim(ref prl);

            // se l'anno è nullo lo metto all'anno operativo
            if (prl.prl_anno == 0)
            {
                // A missing year defaults to the working year from the company options. That year
                // is used both for the document lookups and for the movement query below.
                prl.prl_anno = DbUtils.GetImpoOptions().dit_anno;
            }

            // calcola la tara
            prl.prl_tara = prl.prl_tara_imballo * prl.prl_colli + prl.prl_tara_altre;

            // verifica se il record è cambiato (tutti tranne INSERT)
            if (msg != DbMessage.DB_INSERT)
            {
                PrelieviBoxDb oldRow = new PrelieviBoxDb();
                // Every operation except insert locks the stored record and compares its
                // timestamp, so a deleted or concurrently changed record raises an exception.
                if (!Search(ref cmd, prl.prl_codice, ref oldRow, true))
                {
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                }
                if (oldRow.prl_last_update != prl.prl_last_update)
                {
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }
            }

            // verifica se articolo esiste (INSERT o UPDATE)
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
            {
                if (string.IsNullOrWhiteSpace(prl.prl_art))
                {
                    throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                }
                // The invoice is looked up by year, type and number, and its row by the same key
                // plus the insert date and time.
                if (!FattureDb.Search(ref cmd, prl.prl_anno, prl.prl_tipo, prl.prl_n_doc, ref fat, false))
                {
                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                }

                if (!ArtAnagDb.Search(ref cmd, prl.prl_art, ref art, false))
                {
                    throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                }
                if (!FatRowDb.Search(ref cmd, prl.prl_anno, prl.prl_tipo, prl.prl_n_doc, prl.prl_d_ins, prl.prl_t_ins, ref row, false))
                {
                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                }
                // The VAT code comes from the matched invoice row, so that row must be found
                // before this check.
                if (!CodivaDb.Search(ref cmd, row.rig_iva, ref iva))
                {
                    throw new RsaException(RsaException.NotFoundMsg, RsaException.NotFoundErr);
                }

                // verifica che box esista e che lotto sia valido, se presente
                BoxDb box = null;
                // Box 0 counts as invalid, as does a box number that cannot be found.
                if (prl.prl_box == 0 || !BoxDb.Search(ref cmd, prl.prl_box, ref box))
                {
                    throw new RsaException(RsaException.BoxMsg, RsaException.BoxErr);
                }

                // The lot is checked only when it is not empty, and it must belong to the same
                // article.
                if (prl.prl_lotto != "")
                {
                    LottiDb lotto = null;
                    if (!LottiDb.Search(ref cmd, prl.prl_art, prl.prl_lotto, ref lotto))
                    {
                        throw new RsaException(RsaException.LottoMsg, RsaException.LottoErr);
                    }
                }

                // mette descrizione articolo se manca
                if (String.IsNullOrWhiteSpace(prl.prl_desc))
                {
                    // When the description is blank, it is built from the article: desc1 alone, or
                    // desc1 and desc2 joined by a newline.
                    if (String.IsNullOrWhiteSpace(art.ana_desc2))
                    {
                        prl.prl_desc = art.ana_desc1;
                    }
                    else
                    {
                        prl.prl_desc = art.ana_desc1 + "\n" + art.ana_desc2;
                    }
                    // prl_sostituzione is set only when the description was filled in here.
                    prl.prl_sostituzione = true;
                }
            }

            // elimina tutti i movimenti del magazzino
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR)
            {
                // All movement rows are read and the reader is closed before any of them is
                // cleared, because MovimentiDb.Write reuses the same command.
                List<MovimentiDb> movList = new List<MovimentiDb>();

                // The write lock keeps the matched movements locked until the transaction ends.
                cmd.CommandText = "SELECT * FROM admin.movimen2 " +
                                  "WHERE mov_anno = ? AND  mov_tip_doc = ? AND mov_cod_doc = ?  " +
                                  DbUtils.GetLockString(LockType.LOCK_TYPE_WRITE).Trim();
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@anno", OdbcType.Int).Value = prl.prl_anno;
                // Movements are matched on the record's year, document type 16 and prl_codice as
                // the document code.
                cmd.Parameters.Add("@type", OdbcType.SmallInt).Value = 16;
                cmd.Parameters.Add("@cod", OdbcType.Int).Value = prl.prl_codice;
                OdbcDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    MovimentiDb mov = new MovimentiDb();
                    DbUtils.SqlRead(ref reader, ref mov, MovimentiDb.GetJoinExcludeFields());
                    movList.Add(mov);
                }
                reader.Close();

                // Each movement is cleared through MovimentiDb.Write with DB_CLEAR, so that
                // method's own rules apply to every removal.
                foreach (MovimentiDb m in movList)
                {
                    SerialParam param = null;
                    MovimentiDb mov = m;
                    MovimentiDb.Write(ref cmd, DbMessage.DB_CLEAR, ref mov, ref param);
                }
            }

            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    // The insert retries until it succeeds. A duplicate key raises the code by
                    // one; for example, codes 100 and 101 taken means the record is stored as 102.
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref prl, "admin.prelebox");
                            cmd.ExecuteNonQuery();

                            // aggiorna il record con nuovo timestamp
                            Reload(ref cmd, ref prl);

                            // se arrivo qui allora è stata accettata ed esco
                            break;
                        }
                        catch (OdbcException e)
                        {
                            // Any other database error is rethrown unchanged and ends the loop.
                            if (DbUtils.IsDupKeyErr(e))
                            {
                                // primary key duplicata, si prova di nuovo
                                prl.prl_codice += 1;
                                continue;
                            }
                            else
                            {
                                // è un errore sql ma non di primary key
                                throw;
                            }
                        }
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.Parameters.Clear();
                    // DB_REWRITE builds the same UPDATE statement as DB_UPDATE, and the key
                    // parameter is appended after the SET parameters to fill the WHERE
                    // placeholder.
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref prl, "admin.prelebox", "WHERE prl_codice = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = prl.prl_codice;
                    cmd.ExecuteNonQuery();

                    // aggiorna il record con nuovo timestamp
                    Reload(ref cmd, ref prl);
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // DB_DELETE and DB_CLEAR both remove the record itself, after its movements
                    // have been cleared above.
                    cmd.CommandText = "DELETE FROM admin.prelebox WHERE prl_codice = ?";
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = prl.prl_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        // ricarichi i dati
        public static void Reload(ref OdbcCommand cmd, ref PrelieviBoxDb prl)
        {
            // Reads the record again into the same object, so database-set values such as
            // prl_last_update are current. It raises the deleted error if the record is no longer
            // found.
            if (!Search(ref cmd, prl.prl_codice, ref prl, false))
            {
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
            }
        }
    }
}
