/*
 * Persists rows of admin.tipi_respingimento, keyed by the integer trs_id, through ODBC commands.
 * Search fetches one row by key into a given object, optionally under a write lock, and falls back
 * to a connection of its own when the command is null. Write re-reads the stored row to detect a
 * deleted or concurrently saved record, validates code and name, then inserts, updates,
 * bulk-upserts or deletes. Deletion is refused while admin.regcarsca still has rows pointing at
 * the key. Inserts and updates finish with Reload, which refreshes trs_last_update for the next
 * concurrency check.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models.Rentri.Codifiche
{
    // =================== Table [tipi_respingimento] ===================
    // tipi di respingimento

    public class TipiRespingimentoDb
    {
        public int trs_id { get; set; }
        public string trs_code { get; set; }
        public string trs_name { get; set; }
        public string trs_user { get; set; }
        public DateTime? trs_created_at { get; set; }
        public DateTime? trs_last_update { get; set; }

        public TipiRespingimentoDb()
        {
            // this cannot be passed by ref in a class, so the instance goes through a local
            // variable.
            var self = this;
            DbUtils.Initialize(ref self);
        }

        // ------------
        // --- READ ---
        // ------------

        public static bool Search(//
            ref OdbcCommand cmd,
            int codice,
            ref TipiRespingimentoDb trs,
            bool writeLock = false)
        {
            // vuole o un'istanza nuova vuota o nulla
            if (trs != null) DbUtils.Initialize(ref trs);

            // A key of 0 short-circuits to true with no query, so found is true even though
            // nothing was read into trs.
            if (codice == 0) return true;
            if (cmd is null)
            {
                // The recursive call runs on a connection created here, so a requested lock is
                // held only on that connection, which is closed before the result is returned.
                using (var cnn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    cnn.Open();
                    var cmd2 = new OdbcCommand { Connection = cnn };
                    var rtn = Search(ref cmd2, codice, ref trs, writeLock);
                    cnn.Close();
                    return rtn;
                }
            }

            string q = $"SELECT * FROM admin.tipi_respingimento WHERE trs_id = ?";
            if (writeLock) q += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(q, 1L, 0L);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            var rows = cmd.ExecuteReader();
            // HasRows is read before reading begins, so passing a null trs still yields whether
            // the row exists.
            var found = rows.HasRows;
            // Each matching row is read into the same trs, so only the last one read survives.
            while (trs != null && rows.Read())
                DbUtils.SqlRead(ref rows, ref trs);
            rows.Close();
            return found;
        }

        // -------------
        // --- WRITE ---
        // -------------

        public static void Write(//
            ref OdbcCommand cmd,
            DbMessage msg,
            ref TipiRespingimentoDb trs,
            ref object obj,
            bool joined = false)
        {
            DbUtils.Trim(ref trs);

            // Update, rewrite, delete and clear first lock and re-read the stored row. Example:
            // the caller loaded the row with trs_last_update T1 and another user then saved it as
            // T2; because T2 differs from T1, ModifiedErr is thrown before any change. A missing
            // row gives DeletedErr. Because the statements below use cmd directly, it must be
            // bound to an open connection.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                var r = new TipiRespingimentoDb();
                var found = Search(ref cmd, trs.trs_id, ref r, true);
                if (!found) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (r.trs_last_update != trs.trs_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            // controlli per maschere
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE ||//
                msg == DbMessage.DB_BULK_INS)
            {
                // Rewrite, delete and clear skip these required-field checks.
                if (string.IsNullOrWhiteSpace(trs.trs_code) == true)
                    throw new RsaException(RsaException.CampoObbligatorioMsg, RsaException.CampoObbligatorioErr);
                if (string.IsNullOrWhiteSpace(trs.trs_name) == true)
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({trs.trs_id}) : desc", //
                        RsaException.CampoObbligatorioErr);
            }

            // secondo l'azione prepara query di aggiornamento
            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, //
                            DbMessage.DB_INSERT, ref trs, "admin.tipi_respingimento");
                        cmd.ExecuteNonQuery();
                        // The reload copies the stored row, including trs_last_update, back into
                        // trs. A duplicate key is reported as DuplicateErr with the id; other ODBC
                        // errors pass through.
                        Reload(ref cmd, ref trs);
                    }
                    catch (OdbcException e)
                    {
                        if (DbUtils.IsDupKeyErr(e))
                            throw new RsaException(RsaException.DuplicateMsg + $" ({trs.trs_id})", //
                                RsaException.DuplicateErr);
                        else throw;
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE: // riscrivi -> per lock/unlock
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, //
                        DbMessage.DB_UPDATE, ref trs, "admin.tipi_respingimento", "WHERE trs_id = ?");
                    // Positional ODBC binding makes this last-added parameter fill the trailing
                    // WHERE marker after the ones SqlCommand placed.
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = trs.trs_id;
                    cmd.ExecuteNonQuery();

                    // After the reload trs carries the current trs_last_update, so the same object
                    // can be written again without a ModifiedErr.
                    Reload(ref cmd, ref trs);
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Clearing the parameters drops the lookup parameter left by the concurrency
                    // check. The count is taken before deleting so a key still used in
                    // regcarsca.rcs_trs is never removed.
                    cmd.CommandText = DbUtils.QueryAdapt($"SELECT COUNT(*) FROM admin.regcarsca WHERE rcs_trs = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@cod1", OdbcType.Int).Value = trs.trs_id;
                    // Convert.ToInt64 accepts whatever numeric type the driver returns for
                    // COUNT(*); one referencing row is enough to throw CancelErr naming REGCARSCA.
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0L)
                        throw new RsaException(RsaException.CancelMsg + " (REGCARSCA) ",//
                            RsaException.CancelErr);

                    // The DELETE runs only after the count came back as zero.
                    cmd.CommandText = DbUtils.QueryAdapt($"DELETE FROM admin.tipi_respingimento WHERE trs_id = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = trs.trs_id;
                    cmd.ExecuteNonQuery();
                    break;

                // Bulk insert acts as an upsert: a duplicate key on INSERT leads to an UPDATE of
                // the existing row. There is no concurrency check and no reload, so trs keeps the
                // values it was given.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, //
                            DbMessage.DB_INSERT, ref trs, "admin.tipi_respingimento");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException e)
                    {
                        if (DbUtils.IsDupKeyErr(e))
                        {
                            // quando è bulk fa update non rewrite
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, //
                                    DbMessage.DB_UPDATE, ref trs, "admin.tipi_respingimento", "WHERE trs_id = ?");
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = trs.trs_id;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException e2)
                            {
                                // A duplicate key from the fallback update is also mapped to
                                // DuplicateErr; other errors propagate unchanged.
                                if (DbUtils.IsDupKeyErr(e2))
                                    throw new RsaException(RsaException.DuplicateMsg + $" ({trs.trs_id})", //
                                        RsaException.DuplicateErr);
                                else throw;
                            }
                        }
                        else throw;
                    }
                    break;
            }
        }

        public static void Reload(ref OdbcCommand cmd, ref TipiRespingimentoDb stf)
        {
            // Search runs stf through DbUtils.Initialize before the query, so on DeletedErr the
            // caller's object has already lost its previous values.
            var found = Search(ref cmd, stf.trs_id, ref stf);
            if (!found) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
