/*
 * Reads and writes rows of admin.recupero keyed by opr_id through ODBC. Search fills a caller's
 * instance by id, either on the caller's command or on a connection it opens for one call. Write
 * trims and upper-cases the record, rereads the stored row with a lock to reject stale updates and
 * deletes, and then runs the insert, upsert, update or delete that the DbMessage selects. After
 * single inserts and updates, Reload copies the stored row back into the instance. Deletion is
 * blocked while admin.fircartaceo or admin.regcarsca still refers to the id.
 */
using System;
using System.Data.Odbc;
using System.Web;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models.Rentri
{
    public class OperazioniRecuperoDb
    {
        public int opr_id { get; set; }
        public string opr_code { get; set; }
        public string opr_name { get; set; }
        public string opr_user { get; set; }
        public DateTime? opr_created_at { get; set; }
        public DateTime? opr_last_update { get; set; }

        public OperazioniRecuperoDb()
        {
            // `this` cannot be a ref argument in a class, so a local reference is passed to
            // DbUtils.Initialize instead.
            OperazioniRecuperoDb self = this;
            DbUtils.Initialize(ref self);
        }

        /// <summary>
        /// Returns true when a row with id codice exists and copies it into opr when opr is
        /// non-null; opr is passed to Initialize before the query. An id of 0 returns true at once
        /// with no query.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref OperazioniRecuperoDb opr, bool writeLock = false)
        {
            if (opr != null)
                DbUtils.Initialize(ref opr);
            if (codice == 0)
                return true;
            // With a null command, the method opens a connection on connection string 0, recurses
            // with a temporary command and disposes the connection through using.
            if (cmd == null)
            {
                bool ret;
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    conn.Open();
                    OdbcCommand tmpCmd = new OdbcCommand() { Connection = conn };
                    ret = Search(ref tmpCmd, codice, ref opr, writeLock);
                    conn.Close();
                }
                return ret;
            }
            else
            {
                string Query = "SELECT * FROM admin.recupero WHERE opr_id = ?";
                if (writeLock)
                    Query += DbUtils.GetSearchLockString();
                cmd.CommandText = DbUtils.QueryAdapt(Query, 1);
                // Parameters left by an earlier statement on the same command would otherwise
                // shift the positional ? binding.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
                OdbcDataReader rd = cmd.ExecuteReader();
                // Existence comes from HasRows, so it is known even when opr is null and no row is
                // read.
                var Found = rd.HasRows;
                while (opr != null && rd.Read())
                    DbUtils.SqlRead(ref rd, ref opr);
                rd.Close();
                return Found;
            }
        }

        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref OperazioniRecuperoDb opr, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref opr);
            // Upper-casing happens before validation and the SQL, so the stored code and name are
            // the upper-cased values.
            DbUtils.ToUpper(ref opr);
            
            // Example: a caller loads the row while opr_last_update is T1, and another writer
            // later saves it as T2. The locked reread sees T2 != T1 and throws the modified error.
            // If the row no longer exists, the deleted error is thrown first.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                OperazioniRecuperoDb rec = new OperazioniRecuperoDb();
                if (!Search(ref cmd, opr.opr_id, ref rec, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (rec.opr_last_update != opr.opr_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            // DB_REWRITE passes the concurrency check but skips this required-field check.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_BULK_INS)
            {
                if (string.IsNullOrWhiteSpace(opr.opr_code))
                    throw new RsaException(RsaException.CampoObbligatorioMsg, RsaException.CampoObbligatorioErr);

                if (string.IsNullOrWhiteSpace(opr.opr_name))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({opr.opr_id}) : name", RsaException.CampoObbligatorioErr);
            }

            switch (msg)
            {
                // A bulk insert falls back to an update of opr_id when the insert hits a duplicate
                // key. A duplicate key on that update becomes a DuplicateErr; other ODBC errors
                // propagate unchanged.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand<OperazioniRecuperoDb>(ref cmd, DbMessage.DB_INSERT, ref opr, "admin.recupero");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException e)
                    {
                        if (DbUtils.IsDupKeyErr(e))
                        {
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand<OperazioniRecuperoDb>(ref cmd, DbMessage.DB_UPDATE, ref opr, "admin.recupero", "WHERE opr_id = ?");
                                // The id goes last so it binds to the trailing WHERE ? after any
                                // parameters SqlCommand set for the columns.
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = opr.opr_id;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException e2)
                            {
                                if (DbUtils.IsDupKeyErr(e2))
                                    throw new RsaException(RsaException.DuplicateMsg + $" ({opr.opr_id})", RsaException.DuplicateErr);
                                throw;
                            }
                        }
                        else
                            throw;
                    }
                    break;

                case DbMessage.DB_INSERT:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand<OperazioniRecuperoDb>(ref cmd, DbMessage.DB_INSERT, ref opr, "admin.recupero");
                        cmd.ExecuteNonQuery();
                        // Because Reload sits in the try, an ODBC failure while rereading the new
                        // row also goes through the duplicate-key mapping.
                        Reload(ref cmd, ref opr);
                    }
                    catch (OdbcException e)
                    {
                        if (DbUtils.IsDupKeyErr(e))
                            throw new RsaException(RsaException.DuplicateMsg + $" ({opr.opr_id})", RsaException.DuplicateErr);
                        throw;
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand<OperazioniRecuperoDb>(ref cmd, DbMessage.DB_UPDATE, ref opr, "admin.recupero", "WHERE opr_id = ?");
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = opr.opr_id;
                    cmd.ExecuteNonQuery();
                    // Refreshes opr, including opr_last_update, so a following Write on the same
                    // instance passes the concurrency comparison.
                    Reload(ref cmd, ref opr);
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:

                    // The same id fills both placeholders, so a paper form that uses the operation
                    // in either column blocks the delete.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fircartaceo WHERE fir_dst_opr= ? OR fir_dst_opr_2 = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@cod1", OdbcType.Int).Value = opr.opr_id;
                    cmd.Parameters.Add("@cod2", OdbcType.Int).Value = opr.opr_id;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    // A second reference check against admin.regcarsca.rcs_opr; either count above
                    // 0 throws the cancel error before any delete runs.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.regcarsca WHERE rcs_opr = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@cod1", OdbcType.Int).Value = opr.opr_id;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);

                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.recupero WHERE opr_id = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = opr.opr_id;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Refreshes opr in place from its stored row and throws the deleted error when it is
        /// missing. An id of 0 never throws, because Search returns true without reading.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref OperazioniRecuperoDb opr)
        {
            if (!Search(ref cmd, opr.opr_id, ref opr))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
