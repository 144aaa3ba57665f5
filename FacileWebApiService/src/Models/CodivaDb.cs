/*
 * Maps rows of the admin.codiva table to objects and reads and writes them over ODBC. Search fills
 * an instance by its code and opens its own connection when the caller passes no command. Write
 * first re-reads the stored row under a lock to check optimistic concurrency, then validates the
 * fields and runs the SQL for the requested DbMessage on the caller's command. Reload re-reads
 * after an insert or update so the object matches the stored row. Deletion is refused while other
 * tables still reference the code.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// One record of admin.codiva. The property names match the column names that DbUtils.SqlRead
    /// and DbUtils.SqlCommand work with.
    /// </summary>
    public class CodivaDb
    {
        public int iva_codice { get; set; }
        public string iva_desc { get; set; }
        public int iva_tip { get; set; }
        public double iva_aliq { get; set; }
        public double iva_inded { get; set; }
        public string iva_rif_norma { get; set; }
        public string iva_freespace { get; set; }
        public string iva_cod_gesa { get; set; }
        public int iva_rep_cassa { get; set; }
        public int iva_noriv { get; set; }
        public string iva_aggancio { get; set; }
        public int iva_omaggi { get; set; }
        public double iva_ritenuta { get; set; }
        public double iva_cassa { get; set; }
        /// <summary>
        /// Write compares this value with the stored one to detect a concurrent change, so callers
        /// must keep the value they read.
        /// </summary>
        public DateTime? iva_last_update { get; set; }
        public float iva_ritenuta_perc { get; set; }
        public string iva_user { get; set; }
        public int iva_escludi_iva { get; set; }
        public bool iva_enasarco { get; set; }
        public bool iva_anno_enasarco_pre { get; set; }
        public bool iva_aliq_default { get; set; }
        public string iva_natura { get; set; }
        public bool iva_escludi_vp2 { get; set; }
        public bool iva_escludi_vp3 { get; set; }

        /// <summary>
        /// A class cannot pass this by ref, so the reference is copied to a local that
        /// DbUtils.Initialize can take by ref.
        /// </summary>
        public CodivaDb()
        {
            CodivaDb self = this;
            DbUtils.Initialize(ref self);
        }

        public static string GetTableDescription()
        {
            return "Aliquote IVA";
        }

        /// <summary>
        /// Returns whether a row with this code exists. When iva is not null, the row is also
        /// copied into it. With a null iva only existence is checked. Passing writeLock appends
        /// DbUtils.GetSearchLockString to the query.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref CodivaDb iva, bool writeLock = false)
        {
            // The target is reset before the lookup, so a missing row leaves it in its initialized
            // state rather than holding stale data.
            if (iva != null)
            {
                DbUtils.Initialize(ref iva);
            }

            // Code 0 counts as found without any query. So Reload with code 0 does not throw, and
            // the object stays initialized.
            if (codice == 0)
            {
                return true; // non faccio nulla
            }

            // With no command, a connection is opened just for this lookup, and the method calls
            // itself with a temporary command. The caller's cmd stays null, and the using block
            // disposes the connection even if the query throws.
            if (cmd == null)
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    cn.Open();
                    OdbcCommand cmd0 = new OdbcCommand { Connection = cn };
                    bool exists = Search(ref cmd0, codice, ref iva, writeLock);
                    cn.Close();
                    return exists;
                }
            }
            else
            {
                string query = "SELECT * FROM admin.codiva WHERE iva_codice = ?";
                if (writeLock)
                {
                    query += DbUtils.GetSearchLockString();
                }
                cmd.CommandText = DbUtils.QueryAdapt(query, 1, 0);
                // Parameters are positional ? placeholders, so anything left over from earlier use
                // of the shared command must be cleared first.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
                OdbcDataReader reader = cmd.ExecuteReader();
                // HasRows is taken before reading because the loop below may read nothing when iva
                // is null.
                bool hasRecords = reader.HasRows;
                // The null check comes first, so the reader is never advanced when no target is
                // given. If several rows match, each is read in turn and the last one wins.
                while (iva != null && reader.Read())
                {
                    DbUtils.SqlRead(ref reader, ref iva);
                }
                reader.Close();
                return hasRecords;
            }
        }

        /// <summary>
        /// Applies one DbMessage to iva on the caller's open command. Errors are reported as
        /// RsaException, or as the original OdbcException when it is not a duplicate-key error.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref CodivaDb iva, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref iva);
            // Optimistic concurrency check. The stored row is re-read with a lock into a separate
            // instance. If it is gone, the write fails with DeletedErr. If its iva_last_update
            // differs from the caller's copy, it fails with ModifiedErr. Two null timestamps count
            // as equal.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                CodivaDb w = new CodivaDb();
                if (!Search(ref cmd, iva.iva_codice, ref w, true))
                {
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                }
                DateTime? last = w.iva_last_update;
                if (last != iva.iva_last_update)
                {
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }
            }
            // A description is required when a row is created or changed, and whitespace alone is
            // rejected. The message includes the code, for example "(5) : desc".
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
            {
                if (string.IsNullOrWhiteSpace(iva.iva_desc))
                {
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({iva.iva_codice}) : desc", RsaException.CampoObbligatorioErr);
                }
            }
            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    // On a duplicate key the code is raised by one and the insert is retried. This
                    // goes on until the insert succeeds or a different error occurs. For example,
                    // if codes 5 and 6 exist, a request for 5 is stored as 7. Because iva is
                    // passed by ref, the caller sees the final code.
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref iva, "admin.codiva");
                            cmd.ExecuteNonQuery();
                            // The stored row is read back into iva, so the caller's
                            // iva_last_update matches the database for a later update.
                            Reload(ref cmd, ref iva);
                            break;
                        }
                        catch (OdbcException e)
                        {
                            if (DbUtils.IsDupKeyErr(e))
                            {
                                iva.iva_codice++;
                                continue;
                            }
                            throw;
                        }
                    }
                    break;
                case DbMessage.DB_BULK_INS:
                    // An upsert: the code is tried as an insert, and if it already exists the row
                    // is updated instead. Unlike DB_INSERT, the code is never changed and the row
                    // is not reloaded.
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref iva, "admin.codiva");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException e)
                    {
                        if (DbUtils.IsDupKeyErr(e))
                        {
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref iva, "admin.codiva", "WHERE iva_codice = ?");
                                // The WHERE placeholder comes after the column placeholders that
                                // SqlCommand builds, so its parameter has to be added last to bind
                                // in order.
                                cmd.Parameters.Add("cod_iva", OdbcType.Int).Value = iva.iva_codice;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException e2)
                            {
                                // A duplicate-key error during the fallback update means some
                                // other unique constraint clashed. It is reported as DuplicateErr
                                // with the code.
                                if (DbUtils.IsDupKeyErr(e2))
                                {
                                    throw new RsaException(RsaException.DuplicateMsg + $" ({iva.iva_codice})", RsaException.DuplicateErr);
                                }
                                else
                                {
                                    throw;
                                }
                            }
                        }
                        else
                        {
                            throw;
                        }
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // DB_UPDATE and DB_REWRITE share this path. The msg value is passed on to
                    // SqlCommand, and the code parameter is appended last to match the trailing
                    // WHERE placeholder.
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, msg, ref iva, "admin.codiva", "WHERE iva_codice = ?");
                    cmd.Parameters.Add("cod_iva", OdbcType.Int).Value = iva.iva_codice;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref iva);
                    break;
                case DbMessage.DB_DELETE:
                    // Each reference check counts the rows in another table that still use this
                    // code. Any count other than zero aborts with CancelErr before anything is
                    // deleted.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.artanag WHERE ana_iva = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@iva_0", OdbcType.Int).Value = iva.iva_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) != 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.calcscor WHERE scm_iva = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@iva_0", OdbcType.Int).Value = iva.iva_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) != 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatrow2 WHERE rig_iva = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@iva_0", OdbcType.Int).Value = iva.iva_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) != 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.movimen2 WHERE mov_iva = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@iva_0", OdbcType.Int).Value = iva.iva_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) != 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    // This query has seven placeholders, so the same code is bound seven times,
                    // once for each column it is compared against.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.pnota1 WHERE pno_iva_0 = ? OR pno_iva_1 = ? OR pno_iva_2 = ? OR pno_iva_3 = ? OR pno_iva_4 = ? OR pno_iva_5 = ?  OR pno_iva_6 = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@iva_0", OdbcType.Int).Value = iva.iva_codice;
                    cmd.Parameters.Add("@iva_1", OdbcType.Int).Value = iva.iva_codice;
                    cmd.Parameters.Add("@iva_2", OdbcType.Int).Value = iva.iva_codice;
                    cmd.Parameters.Add("@iva_3", OdbcType.Int).Value = iva.iva_codice;
                    cmd.Parameters.Add("@iva_4", OdbcType.Int).Value = iva.iva_codice;
                    cmd.Parameters.Add("@iva_5", OdbcType.Int).Value = iva.iva_codice;
                    cmd.Parameters.Add("@iva_6", OdbcType.Int).Value = iva.iva_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) != 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.pnotaiv1 WHERE piv_iva = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@iva_0", OdbcType.Int).Value = iva.iva_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) != 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatture2 WHERE fat_cod_iva_0 = ? OR fat_cod_iva_1 = ? OR fat_cod_iva_2 = ? OR fat_cod_iva_3 = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@iva_0", OdbcType.Int).Value = iva.iva_codice;
                    cmd.Parameters.Add("@iva_1", OdbcType.Int).Value = iva.iva_codice;
                    cmd.Parameters.Add("@iva_2", OdbcType.Int).Value = iva.iva_codice;
                    cmd.Parameters.Add("@iva_3", OdbcType.Int).Value = iva.iva_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) != 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    // Rows in admin.totiva2 with this code are deleted rather than blocking the
                    // delete. This happens before the codiva row itself is removed.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.totiva2 WHERE tiv_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@iva_0", OdbcType.Int).Value = iva.iva_codice;
                    cmd.ExecuteNonQuery();
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.codiva WHERE iva_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@iva_0", OdbcType.Int).Value = iva.iva_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Overwrites iva with the stored row for its current code. It throws DeletedErr if that
        /// row no longer exists, except for code 0, which Search treats as found without reading.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref CodivaDb iva)
        {
            if (!Search(ref cmd, iva.iva_codice, ref iva))
            {
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
            }
        }
    }
}
