/*
 * Maps rows of admin.riclass, the account reclassification table, to objects keyed by five text
 * codes, ric_cod1 to ric_cod5, and writes them back through an ODBC command. Search loads one row
 * by the full five-code key and opens its own connection when no command is given. Write reuses
 * Search with a write lock to reject changes to rows altered or removed since they were read, by
 * comparing ric_last_update. Write trims and upper-cases the object first, then inserts, upserts,
 * updates or deletes. Deletion is refused while admin.sotcon still holds rows under the code
 * prefix being removed.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    public class RiclassifDb
    {
        // Campi
        public short ric_flag { get; set; }
        public string ric_cod1 { get; set; }
        public string ric_cod2 { get; set; }
        public string ric_cod3 { get; set; }
        public string ric_cod4 { get; set; }
        public string ric_cod5 { get; set; }
        public string ric_desc { get; set; }
        public double ric_dare { get; set; }
        public double ric_avere { get; set; }
        public double ric_saldo { get; set; }
        public string ric_user { get; set; }
        /// <summary>
        /// Concurrency token: Write refuses an update, rewrite, delete or clear when the stored
        /// value differs from this one.
        /// </summary>
        public DateTime? ric_last_update { get; set; }
        public string ric_unused { get; set; }

        // Costruttore
        public RiclassifDb()
        {
            // this cannot be passed by ref inside a class, so a local copy is handed to
            // DbUtils.Initialize.
            RiclassifDb ric = this;
            Helpers.DbUtils.Initialize(ref ric);
        }

        // Descrizione della tabella
        public static String GetTableDescription() => "Riclassificazione Conti";

        /// <summary>
        /// Ricerca dati
        /// </summary>
        /// <param name="cmd">Comando SQL</param>
        /// <param name="cod1">Cod1</param>
        /// <param name="cod2">Cod2</param>
        /// <param name="cod3">Cod3</param>
        /// <param name="cod4">Cod4</param>
        /// <param name="cod5">Cod5</param>
        /// <param name="ric">Riclassifica in richiamo</param>
        /// <param name="writeLock">TRUE in caso di ricerca con lock di scrittura</param>
        /// <returns>TRUE se trovato</returns>
        public static Boolean Search(ref OdbcCommand cmd, String cod1, String cod2, String cod3, String cod4, String cod5, ref RiclassifDb ric,
            Boolean writeLock = false)
        {
            // Copio i parametri per evitare possibili errori dovuti alla reinizializzazione delle strutture mandate in input che in questo 
            // metodo sono spesso indicate anche come riferimento
            String codice1 = cod1, codice2 = cod2, codice3 = cod3, codice4 = cod4, codice5 = cod5;

            // Inizializzazione
            if (ric != null)
                Helpers.DbUtils.Initialize(ref ric);

            // Ricerca per chiave
            Boolean blnIsKey = false;
            // The key counts as present if any one of the five codes is non-blank. Only when all
            // five are null, empty or whitespace does Search return true without querying, leaving
            // ric as initialized.
            if (!String.IsNullOrWhiteSpace(codice1))
                blnIsKey = true;
            if (!String.IsNullOrWhiteSpace(codice2))
                blnIsKey = true;
            if (!String.IsNullOrWhiteSpace(codice3))
                blnIsKey = true;
            if (!String.IsNullOrWhiteSpace(codice4))
                blnIsKey = true;
            if (!String.IsNullOrWhiteSpace(codice5))
                blnIsKey = true;
            if (!blnIsKey)
                return true;
            else
            {
                if (cmd == null)
                {
                    // Runs the search once on a private connection; returning from inside the
                    // using block disposes the connection after the nested call has finished.
                    using (OdbcConnection conn = new OdbcConnection(Helpers.DbUtils.GetConnectionString()))
                    {
                        conn.Open();
                        OdbcCommand connCmd = new OdbcCommand() { Connection = conn };
                        return Search(ref connCmd, codice1, codice2, codice3, codice4, codice5, ref ric, writeLock);
                    }
                }
                else
                {
                    // All five columns are compared for equality, so a partial key matches only
                    // the row whose other codes equal the values passed, never the rows below that
                    // prefix.
                    String strSql = "SELECT * FROM admin.riclass WHERE ric_cod1 = ? AND  ric_cod2 = ? AND  ric_cod3 = ? AND ric_cod4 = ? AND ric_cod5 = ?";
                    if (writeLock)
                        strSql += Helpers.DbUtils.GetSearchLockString();
                    cmd.CommandText = Helpers.DbUtils.QueryAdapt(strSql, 1);
                    cmd.Parameters.Clear();
                    // Values are bound as text in the same order as the five ? markers, since ODBC
                    // binds by position.
                    cmd.Parameters.Add("@codice1", OdbcType.Text).Value = codice1;
                    cmd.Parameters.Add("@codice2", OdbcType.Text).Value = codice2;
                    cmd.Parameters.Add("@codice3", OdbcType.Text).Value = codice3;
                    cmd.Parameters.Add("@codice4", OdbcType.Text).Value = codice4;
                    cmd.Parameters.Add("@codice5", OdbcType.Text).Value = codice5;
                    OdbcDataReader rdr = cmd.ExecuteReader();
                    // Existence comes from HasRows before reading, so a null ric still gets a true
                    // or false answer without any row being copied.
                    Boolean blnFound = rdr.HasRows;
                    while ((ric != null) && (rdr.Read()))
                        Helpers.DbUtils.SqlRead(ref rdr, ref ric);
                    rdr.Close();
                    return blnFound;
                }
            }
        }

        /// <summary>
        ///Scrittura dati su db
        /// </summary>
        /// <param name="cmd">Comando SQL</param>
        /// <param name="msg">Modalità di scrittura</param>
        /// <param name="ric">Riferimento al RiclassifDb</param>
        /// <param name="obj">Parametro aggiuntivo</param>
        /// <param name="joined">True se la modifica è parte di una transazione con più file</param>
        public static void Write(ref OdbcCommand cmd, Helpers.DbMessage msg, ref RiclassifDb ric, ref Object obj, Boolean joined = false)
        {
            // Trim 
            Helpers.DbUtils.Trim(ref ric);

            // ToUpper
            Helpers.DbUtils.ToUpper(ref ric);

            // Ricerca in caso di concorrenza
            if ((msg == Helpers.DbMessage.DB_UPDATE) || (msg == Helpers.DbMessage.DB_DELETE) || (msg == Helpers.DbMessage.DB_CLEAR) || (msg == Helpers.DbMessage.DB_REWRITE)) // In caso di update o delete ricerco in lettura per concorrenza
            {
                RiclassifDb rs = new RiclassifDb();
                // Locks and reads the current row into a fresh object so ric is untouched; no row
                // raises DeletedErr, and a different ric_last_update raises ModifiedErr.
                if (Search(ref cmd, ric.ric_cod1, ric.ric_cod2, ric.ric_cod3, ric.ric_cod4, ric.ric_cod5, ref rs, true)) // Search with lock
                {
                    if (rs.ric_last_update != ric.ric_last_update)
                        throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }
                else
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
            }

            // Scrittura su db
            switch (msg)
            {
                // A duplicate key on a plain insert becomes DuplicateErr at once, with no retry;
                // other ODBC errors propagate unchanged.
                case Helpers.DbMessage.DB_INSERT:
                    try
                    {
                        cmd.CommandText = Helpers.DbUtils.SqlCommand(ref cmd, Helpers.DbMessage.DB_INSERT, ref ric, "admin.riclass");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException e)
                    {
                        if (Helpers.DbUtils.IsDupKeyErr(e))
                        {
                            throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
                        }
                        else
                            throw;
                    }
                    break;

                case Helpers.DbMessage.DB_BULK_INS:
                    // Provo l'insert ed in caso di chiave duplicata provo l'update
                    try
                    {
                        cmd.CommandText = Helpers.DbUtils.SqlCommand(ref cmd, Helpers.DbMessage.DB_INSERT, ref ric, "admin.riclass");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException e)
                    {
                        if (Helpers.DbUtils.IsDupKeyErr(e))
                        {
                            try
                            {
                                // The five key values are appended in WHERE order after any
                                // parameters SqlCommand placed on cmd, because ODBC binds ?
                                // markers by position.
                                cmd.CommandText = Helpers.DbUtils.SqlCommand(ref cmd, Helpers.DbMessage.DB_UPDATE, ref ric, "admin.riclass",
                                    "WHERE ric_cod1 = ? AND ric_cod2 = ? AND ric_cod3 = ? AND ric_cod4 = ? AND ric_cod5 = ?");
                                cmd.Parameters.Add("@cod1", OdbcType.Text).Value = ric.ric_cod1;
                                cmd.Parameters.Add("@cod2", OdbcType.Text).Value = ric.ric_cod2;
                                cmd.Parameters.Add("@cod3", OdbcType.Text).Value = ric.ric_cod3;
                                cmd.Parameters.Add("@cod4", OdbcType.Text).Value = ric.ric_cod4;
                                cmd.Parameters.Add("@cod5", OdbcType.Text).Value = ric.ric_cod5;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException e1)
                            {
                                if (Helpers.DbUtils.IsDupKeyErr(e1))
                                {
                                    // A duplicate raised by the fallback update reports the full
                                    // key: codes A, 01, 003, 1, 2 give " (A - 01 - 003 - 1 - 2)".
                                    throw new RsaException(RsaException.DuplicateMsg + " (" + ric.ric_cod1 + " - " + ric.ric_cod2 + " - " + ric.ric_cod3 + " - " + ric.ric_cod4 + " - " + ric.ric_cod5 + ")", RsaException.DuplicateErr);
                                }
                                else
                                    throw;
                            }
                        }
                        else
                            throw;
                    }
                    break;

                // Unlike insert, nothing is re-read after the update, so ric keeps exactly the
                // values it was sent with.
                case Helpers.DbMessage.DB_UPDATE:
                case Helpers.DbMessage.DB_REWRITE:
                    cmd.CommandText = Helpers.DbUtils.SqlCommand(ref cmd, Helpers.DbMessage.DB_UPDATE, ref ric, "admin.riclass",
                        "WHERE ric_cod1 = ? AND ric_cod2 = ? AND ric_cod3 = ? AND ric_cod4 = ? AND ric_cod5 = ?");
                    cmd.Parameters.Add("@cod1", OdbcType.Text).Value = ric.ric_cod1;
                    cmd.Parameters.Add("@cod2", OdbcType.Text).Value = ric.ric_cod2;
                    cmd.Parameters.Add("@cod3", OdbcType.Text).Value = ric.ric_cod3;
                    cmd.Parameters.Add("@cod4", OdbcType.Text).Value = ric.ric_cod4;
                    cmd.Parameters.Add("@cod5", OdbcType.Text).Value = ric.ric_cod5;
                    cmd.ExecuteNonQuery();
                    break;

                case Helpers.DbMessage.DB_DELETE:
                case Helpers.DbMessage.DB_CLEAR:

                    // Cerco la lunghezza del chiave (così da cercare inizializzando da sinistra)
                    int lev = 0;
                    // lev is the position of the deepest non-blank code, scanned from cod5 down.
                    // cod1 A, cod2 01 and the rest blank give lev 2. A gap does not stop the scan,
                    // so A, blank, 003 gives lev 3, and all blank leaves lev 0.
                    if (!String.IsNullOrWhiteSpace(ric.ric_cod5))
                        lev = 5;
                    else if (!String.IsNullOrWhiteSpace(ric.ric_cod4))
                        lev = 4;
                    else if (!String.IsNullOrWhiteSpace(ric.ric_cod3))
                        lev = 3;
                    else if (!String.IsNullOrWhiteSpace(ric.ric_cod2))
                        lev = 2;
                    else if (!String.IsNullOrWhiteSpace(ric.ric_cod1))
                        lev = 1;

                    // Se ci sono sottoconti in foglia non posso cancellare
                    if (lev == 5)
                    {
                        // At full depth, only sotcon rows carrying all five codes block the
                        // delete.
                        cmd.CommandText = Helpers.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.sotcon WHERE sot_cod1 = ? AND sot_cod2 = ? AND sot_cod3 = ? AND sot_cod4 = ? AND sot_cod5 = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@cod1", OdbcType.Text).Value = ric.ric_cod1;
                        cmd.Parameters.Add("@cod2", OdbcType.Text).Value = ric.ric_cod2;
                        cmd.Parameters.Add("@cod3", OdbcType.Text).Value = ric.ric_cod3;
                        cmd.Parameters.Add("@cod4", OdbcType.Text).Value = ric.ric_cod4;
                        cmd.Parameters.Add("@cod5", OdbcType.Text).Value = ric.ric_cod5;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    // Each shorter level counts sotcon rows that share that many leading codes, so
                    // any sub-account under the prefix blocks deletion. With lev 2 and codes A,
                    // 01, every row with sot_cod1 A and sot_cod2 01 counts. Only one of these
                    // blocks runs, since lev holds a single value.
                    if (lev == 4)
                    {
                        cmd.CommandText = Helpers.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.sotcon WHERE sot_cod1 = ? AND sot_cod2 = ? AND sot_cod3 = ? AND sot_cod4 = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@cod1", OdbcType.Text).Value = ric.ric_cod1;
                        cmd.Parameters.Add("@cod2", OdbcType.Text).Value = ric.ric_cod2;
                        cmd.Parameters.Add("@cod3", OdbcType.Text).Value = ric.ric_cod3;
                        cmd.Parameters.Add("@cod4", OdbcType.Text).Value = ric.ric_cod4;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    if (lev == 3)
                    {
                        cmd.CommandText = Helpers.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.sotcon WHERE sot_cod1 = ? AND sot_cod2 = ? AND sot_cod3 = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@cod1", OdbcType.Text).Value = ric.ric_cod1;
                        cmd.Parameters.Add("@cod2", OdbcType.Text).Value = ric.ric_cod2;
                        cmd.Parameters.Add("@cod3", OdbcType.Text).Value = ric.ric_cod3;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    if (lev == 2)
                    {
                        cmd.CommandText = Helpers.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.sotcon WHERE sot_cod1 = ? AND sot_cod2 = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@cod1", OdbcType.Text).Value = ric.ric_cod1;
                        cmd.Parameters.Add("@cod2", OdbcType.Text).Value = ric.ric_cod2;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    // At the top level, any sotcon row with the same first code is enough to
                    // refuse the delete.
                    if (lev == 1)
                    {
                        cmd.CommandText = Helpers.DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.sotcon WHERE sot_cod1 = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("@cod1", OdbcType.Text).Value = ric.ric_cod1;
                        if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                            throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }

                    // The delete always matches all five columns whatever lev was, so it removes
                    // only the exact row and never rows beneath it. With lev 0, none of the
                    // reference counts ran beforehand.
                    cmd.CommandText = Helpers.DbUtils.QueryAdapt("DELETE FROM admin.riclass WHERE ric_cod1 = ? AND ric_cod2 = ? AND ric_cod3 = ? AND ric_cod4 = ? AND ric_cod5 = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@cod1", OdbcType.Text).Value = ric.ric_cod1;
                    cmd.Parameters.Add("@cod2", OdbcType.Text).Value = ric.ric_cod2;
                    cmd.Parameters.Add("@cod3", OdbcType.Text).Value = ric.ric_cod3;
                    cmd.Parameters.Add("@cod4", OdbcType.Text).Value = ric.ric_cod4;
                    cmd.Parameters.Add("@cod5", OdbcType.Text).Value = ric.ric_cod5;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }
    }
}
