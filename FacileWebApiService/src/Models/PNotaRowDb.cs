/*
 * Reads, maps and writes the rows of one accounting entry in admin.pnotaro2, each keyed by
 * row_codice plus row_idx, and can also load the matching admin.pnotacco child records into
 * pco_list. Search serves two roles: callers use it to load a row, and Write uses it with a write
 * lock to fetch the stored version before changing anything. Map copies up to 20 account
 * assignments from a CauContDb onto a list of rows by matching property names by position. Write
 * checks row_last_update so that a row changed by someone else since it was read is rejected. When
 * the year of row_data changes, Write deletes the row and inserts it again.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Web.Http;
using FacileWebApiService.Helpers;
using System.Reflection;
using Serilog;
using System.Data.Odbc;
using Newtonsoft.Json;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// One row of an accounting entry, with the database columns as properties plus the joined
    /// pco_list.
    /// </summary>
    public class PNotaRowDb
    {
        // campi del database
        public int row_codice { get; set; }
        public int row_idx { get; set; }
        public DateTime? row_data { get; set; }
        public int row_mas { get; set; }
        public int row_con { get; set; }
        public int row_sot { get; set; }
        public int row_imputaz { get; set; }
        public int row_reg { get; set; }
        public int row_sez { get; set; }
        public double row_importo { get; set; }
        public string row_tipo { get; set; }
        public short row_operazione { get; set; }
        public string row_des { get; set; }
        public int row_clifor { get; set; }
        public int row_codcac { get; set; }
        public DateTime? row_d_doc { get; set; }
        public string row_descac { get; set; }
        public string row_old_doc { get; set; }
        public string row_clfo { get; set; }
        public int row_iva { get; set; }
        public int row_tip { get; set; }
        public double row_impo { get; set; }
        public double row_aliq { get; set; }
        public double row_imposta { get; set; }
        public double row_ind { get; set; }
        public bool row_convertito { get; set; }
        public string row_user { get; set; }
        public DateTime? row_last_update { get; set; }
        public string row_n_doc { get; set; }
        public DateTime? row_comp_start { get; set; }
        public DateTime? row_comp_stop { get; set; }
        public short row_comp_tipo_calcolo { get; set; }
        public short row_comp_tipo_operazione { get; set; }
        public double row_comp_importo { get; set; }
        public string row_comp_desc { get; set; }
        public int row_comp_start_anno { get; set; }
        public int row_comp_stop_anno { get; set; }

        // campi join
        public List<PNotaCcoDb> pco_list { get; set; }

        /// <summary>
        /// A class cannot pass this by ref, so a local copy of the reference is handed to
        /// DbUtils.Initialize to set the defaults.
        /// </summary>
        public PNotaRowDb()
        {
            PNotaRowDb self = this;
            DbUtils.Initialize(ref self);
        }

        public static List<string> GetJoinExcludeFields() { return ExcludeFields; }

        /// <summary>
        /// pco_list is not a column, so it is left out of the SqlRead and SqlCommand column
        /// mapping.
        /// </summary>
        private static readonly List<string> ExcludeFields = new List<string>() { "pco_list" };

        // descrizione tabella
        public static string GetTableDescription() {return "Righe Prima Nota";}

        // select for primary key
        public static bool Search(ref OdbcCommand cmd, int codice, int idx, ref PNotaRowDb row, Boolean joined = false, Boolean writeLock = false)
        {
            // The caller's object is reset first, so fields not returned by the query keep their
            // initialized values rather than old data.
            if (row != null)
            {
                DbUtils.Initialize(ref row);
            }

            // A zero code runs no query and counts as found, leaving row in its initialized state.
            if (codice == 0)
            {
                return true;
            }

            // With no command given, Search opens its own connection for one recursive call and
            // closes it afterwards.
            if (cmd == null)
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cmdInt = new OdbcCommand() { Connection = conn };
                    Boolean result = Search(ref cmdInt, codice, idx, ref row, joined, writeLock);
                    conn.Close();
                    return result;
                }
            }
            else
            {
                string commandSql = DbUtils.QueryAdapt("SELECT * FROM admin.pnotaro2 WHERE row_codice = ? AND row_idx = ?", 1, 0);
                // The lock clause is added only when joined is false, so a joined read with
                // writeLock set runs without it.
                if (writeLock)
                {
                    if (!joined) commandSql += DbUtils.GetSearchLockString();
                }
                cmd.CommandText = DbUtils.QueryAdapt(commandSql, 1, 0);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
                cmd.Parameters.Add("idx", OdbcType.Int).Value = idx;
                OdbcDataReader reader = cmd.ExecuteReader();
                // HasRows is read before the loop, so a null row still works as a plain existence
                // check with no fields read.
                Boolean hasRows = reader.HasRows;
                while (row != null && reader.Read())
                {
                    DbUtils.SqlRead(ref reader, ref row, ExcludeFields);
                }
                reader.Close();

                // The joined child query runs only after the first reader is closed, because both
                // reuse the same command.
                if (joined && row != null)
                {
                    // Children match on the entry code and on this row's idx, and are sorted by
                    // pco_idx so pco_list keeps their stored order.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT * FROM admin.pnotacco WHERE pco_codice = ? AND pco_row = ? ORDER BY pco_codice, pco_row, pco_idx", 0, 0);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
                    cmd.Parameters.Add("@row", OdbcType.Int).Value = idx;
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        PNotaCcoDb pco = new PNotaCcoDb();
                        DbUtils.SqlRead(ref reader, ref pco);
                        // pco_list stays null when no children exist and is created only on the
                        // first match.
                        if (row.pco_list == null)
                        {
                            row.pco_list = new List<PNotaCcoDb>();
                        }
                        row.pco_list.Add(pco);
                    }
                    reader.Close();
                }

                // The result reflects only the main row; it does not depend on whether any child
                // rows were found.
                return hasRows;
            }
        }

        /// <summary>
        /// Assigns the template's numbered fields to rows by position: row 0 takes cac_*_00, and
        /// the third row (idx 2) takes cac_mas_02, cac_con_02 and the rest.
        /// </summary>
        public static void Map(CauContDb cac, ref List<PNotaRowDb> rowList)
        {
            int idx = 0;
            // ci sono 20 righe di imputazioni
            foreach (PNotaRowDb row in rowList)
            {
                // Only the first 20 rows receive values; any later rows are left unchanged.
                if (idx >= 20) return;
                // Every property of cac is scanned once per row, and each suffix is formatted with
                // two digits to match names such as cac_tipo_07.
                foreach (PropertyInfo field in cac.GetType().GetProperties())
                {
                    if (field.Name == string.Format("cac_mas_{0:00}", idx))
                    {

                        row.row_mas = Convert.ToInt32(field.GetValue(cac));
                    }
                    if (field.Name == string.Format("cac_con_{0:00}", idx))
                    {
                        row.row_con = Convert.ToInt32(field.GetValue(cac));
                    }
                    if (field.Name == string.Format("cac_sot_{0:00}", idx))
                    {
                        row.row_sot = Convert.ToInt32(field.GetValue(cac));
                    }
                    if (field.Name == string.Format("cac_imp_{0:00}", idx))
                    {
                        row.row_imputaz = Convert.ToInt32(field.GetValue(cac));
                    }
                    // A template type of 0 becomes "D" and 1 becomes "A"; any other value leaves
                    // row_tipo empty.
                    if (field.Name == string.Format("cac_tipo_{0:00}", idx))
                    {
                        row.row_tipo = "";
                        if (Convert.ToInt32(field.GetValue(cac)) == 0) row.row_tipo = "D";
                        if (Convert.ToInt32(field.GetValue(cac)) == 1) row.row_tipo = "A";
                    }
                }
                idx++;
            }
        }

        // insert & update

        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref PNotaRowDb row, ref Object obj)
        {
            // Trims the row before any check or SQL statement uses its values.
            DbUtils.Trim(ref row);

            // controlli di lock e last update
            PNotaRowDb oldrow = null;
            // Every operation except insert needs the stored row first; Search with writeLock true
            // locks it for the rest of the transaction.
            if ((msg == DbMessage.DB_UPDATE) || (msg == DbMessage.DB_REWRITE) || (msg == DbMessage.DB_CLEAR) || (msg == DbMessage.DB_DELETE))
            {
                oldrow = new PNotaRowDb();
                // A missing row means it was deleted since the caller read it.
                if (!Search(ref cmd, row.row_codice, row.row_idx, ref oldrow, false, true))
                {
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                }
                // Optimistic concurrency: the timestamp must match the one the caller loaded,
                // otherwise the write is rejected as a concurrent change.
                if (oldrow.row_last_update != row.row_last_update)
                {
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }
            }

            // se cambiato l'anno, elimina il record e reinserisci il nuovo in base all'anno
            if ((msg == DbMessage.DB_UPDATE) || (msg == DbMessage.DB_REWRITE))
            {
                // oldrow is always set here, because both UPDATE and REWRITE went through the
                // lookup above.
                if ((oldrow.row_data != null) && (row.row_data != null))
                {
                    if (oldrow.row_data.Value.Year != row.row_data.Value.Year)
                    {
                        // elimina il record
                        cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.pnotaro2 WHERE row_codice = ? AND row_idx = ?", 0, 0);
                        // The row is deleted and inserted again with the new year. For DB_UPDATE
                        // the switch below then also runs an UPDATE on the inserted row.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("codice", OdbcType.Int).Value = oldrow.row_codice;
                        cmd.Parameters.Add("idx", OdbcType.Int).Value = oldrow.row_idx;
                        cmd.ExecuteNonQuery();

                        // reinserisci il record
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref row, "admin.pnotaro2", null, ExcludeFields);
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            // DB_REWRITE writes data only through the year-change path above; DB_DELETE only
            // performs the checks and runs no statement here.
            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref row, "admin.pnotaro2", null, ExcludeFields);
                    cmd.ExecuteNonQuery();
                    break;
                case DbMessage.DB_UPDATE:
                    // SqlCommand fills in the SET parameters first, and the two key parameters are
                    // appended after it to match the order of the WHERE placeholders.
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref row, "admin.pnotaro2", "WHERE row_codice = ? AND row_idx = ?", ExcludeFields);
                    cmd.Parameters.Add("codice", OdbcType.Int).Value = row.row_codice;
                    cmd.Parameters.Add("idx", OdbcType.Int).Value = row.row_idx;
                    cmd.ExecuteNonQuery();
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_REWRITE:
                    break;
                case DbMessage.DB_CLEAR:
                    // DB_CLEAR deletes by the key held in row, once the existence and timestamp
                    // checks have passed.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.pnotaro2 WHERE row_codice = ? AND row_idx = ?", 0, 0);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("codice", OdbcType.Int).Value = row.row_codice;
                    cmd.Parameters.Add("idx", OdbcType.Int).Value = row.row_idx;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }
    }
}
