/*
 * Maps rows of admin.vettori1 to and from VettoriDb objects over ODBC. Search loads one row by
 * vet_codice, Write applies an insert, update, bulk upsert or delete chosen by a DbMessage, and
 * Reload re-reads the row after a write so the object matches what was stored. Write uses the
 * caller's command directly, while Search opens its own connection when it is given a null
 * command. Before updates and deletes, the stored row is re-read with a lock request and its
 * vet_last_update is compared with the caller's value. Deletes are refused while any of several
 * other tables still references the code.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    public class VettoriDb
    {
        public int vet_codice { get; set; }
        public string vet_citta { get; set; }
        public string vet_pro { get; set; }
        public string vet_cap { get; set; }
        public string vet_free_old_piva { get; set; }
        public string vet_tel { get; set; }
        public string vet_fax { get; set; }
        public string vet_targa { get; set; }
        public string vet_albo { get; set; }
        /// <summary>
        /// Used as a concurrency token: Write compares it with the stored row's value and refuses
        /// update, rewrite, delete and clear on a mismatch, so callers must send back the value
        /// they last read.
        /// </summary>
        public DateTime? vet_last_update { get; set; }
        public string vet_user { get; set; }
        /// <summary>
        /// Write does not keep a value supplied here: it rebuilds this field from vet_rag_soc1 and
        /// vet_rag_soc2.
        /// </summary>
        public string vet_desc { get; set; }
        public string vet_indirizzo { get; set; }
        public string vet_rag_soc1 { get; set; }
        public string vet_rag_soc2 { get; set; }
        public string vet_pers { get; set; }
        public string vet_codfis { get; set; }
        public string vet_naz { get; set; }
        public string vet_piva { get; set; }
        public string vet_albo_gest_amb { get; set; }

        /// <summary>
        /// Passes the new instance through DbUtils.Initialize, the same step Search applies to a
        /// reused object before reading into it.
        /// </summary>
        public VettoriDb()
        {
            VettoriDb vet = this;
            DbUtils.Initialize(ref vet);
        }

        public static string GetTableDescription()
        {
            return "Vettori";
        }

        /// <summary>
        /// Returns whether a row with this code exists and fills vet from it when vet is not null.
        /// A code of 0 returns true without any query, after only the initialization step. With
        /// writeLock, the text from DbUtils.GetSearchLockString is appended to the SELECT; Write
        /// relies on this for its concurrency check.
        /// </summary>
        public static bool Search(
            ref OdbcCommand cmd,
            int codice,
            ref VettoriDb vet,
            bool writeLock = false)
        {
            string sqlCmd;
            bool retResult;

            // Initialization runs before the zero check, so a reused object is reset even when no
            // lookup follows.
            if (vet != null) DbUtils.Initialize(ref vet);
            if (codice == 0) return true;

            if (cmd == null)
            {
                // When there is no command, a connection is opened only for this lookup and the
                // method recurses with a fresh command. The caller's cmd stays null, and the using
                // block disposes the connection even if the query throws.
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    OdbcCommand cm = new OdbcCommand
                    {
                        Connection = conn
                    };

                    retResult = Search(ref cm, codice, ref vet, writeLock);

                    conn.Close();
                }
            }
            else
            {
                sqlCmd = "SELECT * FROM admin.vettori1 WHERE vet_codice = ?";
                if (writeLock) sqlCmd += DbUtils.GetSearchLockString();
                cmd.CommandText = DbUtils.QueryAdapt(sqlCmd, 1);
                // Clearing removes parameters left on a shared command by an earlier statement;
                // ODBC binds ? markers by position, and leftovers would shift the binding.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

                OdbcDataReader dr = cmd.ExecuteReader();
                // HasRows is read before any row, so the result reports existence even when vet is
                // null and nothing is consumed.
                retResult = dr.HasRows;
                // Each row read overwrites vet, so the last row's values are the ones that remain.
                while (vet != null && dr.Read())
                {
                    DbUtils.SqlRead(ref dr, ref vet);
                }
                dr.Close();
            }

            return retResult;
        }

        /// <summary>
        /// Applies msg to admin.vettori1 through cmd, which is used directly and so must already
        /// have an open connection. vet is normalized in place, and it may be refreshed from the
        /// database or have its code changed.
        /// </summary>
        public static void Write(
            ref OdbcCommand cmd, 
            DbMessage msg, 
            ref VettoriDb vet, 
            ref object obj,
            bool joined = false)
        {
            string xSql;

            // Trimming and upper-casing run first, so vet_desc is built from the normalized name
            // parts.
            DbUtils.Trim(ref vet);
            DbUtils.ToUpper(ref vet);

            // A blank vet_pers defaults to G for every kind of write.
            if (string.IsNullOrWhiteSpace(vet.vet_pers))
            {
                vet.vet_pers = "G";
            }

            // Example: ACME and an empty second part give "ACME " and the Trim below leaves ACME.
            // If both parts are empty, the result is empty, and an insert or update then fails the
            // mandatory check further down.
            vet.vet_desc = vet.vet_rag_soc1 + " " + vet.vet_rag_soc2;
            vet.vet_desc = vet.vet_desc.Trim();

            // Optimistic concurrency: the stored row is re-read with the lock request. A missing
            // row raises DeletedErr, and a differing vet_last_update raises ModifiedErr. Bulk
            // insert skips this check.
            if ((msg == DbMessage.DB_UPDATE) || (msg == DbMessage.DB_DELETE) ||
                (msg == DbMessage.DB_CLEAR) || (msg == DbMessage.DB_REWRITE))
            {
                VettoriDb oldVet = new VettoriDb();
                if (!Search(ref cmd, vet.vet_codice, ref oldVet, true))
                {
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                }
                if (oldVet.vet_last_update != vet.vet_last_update)
                {
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }
            }

            // The description is mandatory only for insert and update; rewrite and bulk insert do
            // not check it.
            if ((msg == DbMessage.DB_INSERT) || (msg == DbMessage.DB_UPDATE))
            {
                if (string.IsNullOrWhiteSpace(vet.vet_desc))
                {
                    throw new RsaException(RsaException.CampoObbligatorioMsg +
                                           string.Format(" ({0})", vet.vet_codice) + " : desc",
                                           RsaException.CampoObbligatorioErr);
                } 
            }

            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    // On a duplicate key, the code is incremented and the insert is retried until
                    // it succeeds. Example: if codes 5 and 6 are taken, a request for 5 is stored
                    // as 7, and vet holds 7 after Reload. Any other ODBC error is rethrown.
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref vet, "admin.vettori1");
                            cmd.ExecuteNonQuery();
                            Reload(ref cmd, ref vet, joined);
                        }
                        catch (OdbcException ex)
                        {
                            if (DbUtils.IsDupKeyErr(ex))
                            {
                                vet.vet_codice = vet.vet_codice + 1;
                                continue;
                            }
                            throw;
                        };
                        break;
                    }
                    break;
                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // Rewrite takes the same path as update. The key parameter is appended after
                    // whatever SqlCommand left on cmd, so it matches the trailing WHERE marker by
                    // position.
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref vet, "admin.vettori1", "WHERE vet_codice = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = vet.vet_codice;
                    cmd.ExecuteNonQuery();
                    // Refreshes vet from the stored row, so the caller holds the current values,
                    // including vet_last_update for its next write.
                    Reload(ref cmd, ref vet, joined);
                    break;
                // Insert-or-update by key: if the insert fails with a duplicate key, the existing
                // row is updated instead, and a duplicate key during that update becomes
                // DuplicateErr carrying the code. No Reload follows, so vet is not refreshed.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref vet, "admin.vettori1");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException ex)
                    {
                        if (DbUtils.IsDupKeyErr(ex))
                        {
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref vet, "admin.vettori1", 
                                    "WHERE vet_codice = ?");
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = vet.vet_codice;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException ex1)
                            {
                                if (DbUtils.IsDupKeyErr(ex1))
                                {
                                    throw new RsaException(RsaException.DuplicateMsg +
                                                           string.Format(" ({0})", vet.vet_codice),
                                                           RsaException.DuplicateErr);
                                }
                                throw;
                            };
                        }
                        else
                        {
                            throw;
                        }
                    };
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Each COUNT checks one referencing column, and any count above zero aborts
                    // with CancelErr before the DELETE runs. Convert.ToInt64 accepts whichever
                    // numeric type the driver returns for COUNT(*).
                    xSql = "SELECT COUNT(*) FROM admin.clienti1 WHERE cli_vet = ?";
                    cmd.CommandText = DbUtils.QueryAdapt(xSql);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = vet.vet_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    xSql = "SELECT COUNT(*) FROM admin.fornito1 WHERE for_vet = ?";
                    cmd.CommandText = DbUtils.QueryAdapt(xSql);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = vet.vet_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    xSql = "SELECT COUNT(*) FROM admin.testate1 WHERE tes_vet = ?";
                    cmd.CommandText = DbUtils.QueryAdapt(xSql);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = vet.vet_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    xSql = "SELECT COUNT(*) FROM admin.fatture2 WHERE fat_vet_0 = ?";
                    cmd.CommandText = DbUtils.QueryAdapt(xSql);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = vet.vet_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    // fatture2 is checked on two columns, fat_vet_0 and fat_vet_1.
                    xSql = "SELECT COUNT(*) FROM admin.fatture2 WHERE fat_vet_1 = ?";
                    cmd.CommandText = DbUtils.QueryAdapt(xSql);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = vet.vet_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    xSql = "SELECT COUNT(*) FROM admin.associaz WHERE asg_vet = ?";
                    cmd.CommandText = DbUtils.QueryAdapt(xSql);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = vet.vet_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    xSql = "SELECT COUNT(*) FROM admin.regcarsca WHERE rcs_vet = ?";
                    cmd.CommandText = DbUtils.QueryAdapt(xSql);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@cod1", OdbcType.Int).Value = vet.vet_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        // Only this check adds the table name to the message.
                        throw new RsaException(RsaException.CancelMsg + " (REGCARSCA) ", RsaException.CancelErr);
                    }
                    // Reached only when none of the checks found a reference.
                    xSql = "DELETE FROM admin.vettori1 WHERE vet_codice = ?";
                    cmd.CommandText = DbUtils.QueryAdapt(xSql);
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = vet.vet_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Re-reads the row for vet.vet_codice into vet itself and throws DeletedErr if the row no
        /// longer exists. A code of 0 passes without a query.
        /// </summary>
        public static void Reload(
            ref OdbcCommand cmd, 
            ref VettoriDb vet, 
            bool joined)
        {
            if (!Search(ref cmd, vet.vet_codice, ref vet))
            {
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
            }
        }
    }
}
