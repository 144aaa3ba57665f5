/*
 * Reads and writes rows of admin.classi_adr through ODBC, using the integer adr_id as the key.
 * Search loads one row into a given instance, taking an optional write lock, and uses a connection
 * of its own when no command is supplied. Write compares the stored adr_last_update with the
 * caller's copy before update, rewrite, delete or clear, checks that code and name are filled for
 * inserts, updates and bulk loads, and then issues the matching INSERT, UPDATE or DELETE. After an
 * insert or update it reloads the row into the caller's object so the next Write sees current
 * values.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models.Rentri.Codifiche
{
    // =================== Table [classi_adr] ===================
    // classi ADR

    public class ClassiAdrDb
    {
        public int adr_id { get; set; }
        public string adr_code { get; set; }
        public string adr_name { get; set; }
        public string adr_user { get; set; }
        public DateTime? adr_created_at { get; set; }
        public DateTime? adr_last_update { get; set; }

        public ClassiAdrDb()
        {
            // A local copy is needed to pass the instance by ref, since this in a class is
            // read-only.
            var self = this;
            DbUtils.Initialize(ref self);
        }

        // ------------
        // --- READ ---
        // ------------

        public static bool Search(//
            ref OdbcCommand cmd,
            int codice,
            ref ClassiAdrDb adr,
            bool writeLock = false)
        {
            // vuole o un'istanza nuova vuota o nulla
            if (adr != null) DbUtils.Initialize(ref adr);

            // Zero is treated as no key: the call returns true without any query, leaving adr only
            // initialized. Example: Search(ref cmd, 0, ref x) reports found even if no row has
            // adr_id 0.
            if (codice == 0) return true;
            if (cmd is null)
            {
                // Without a command, the lookup runs on a connection opened here and closed before
                // returning; a write lock requested this way ends up on that temporary connection.
                using (var cnn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    cnn.Open();
                    var cmd2 = new OdbcCommand { Connection = cnn };
                    var rtn = Search(ref cmd2, codice, ref adr, writeLock);
                    cnn.Close();
                    return rtn;
                }
            }

            string q = $"SELECT * FROM admin.classi_adr WHERE adr_id = ?";
            if (writeLock) q += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(q, 1L, 0L);
            cmd.Parameters.Clear();
            // The key is bound as OdbcType.Int to match the integer adr_id.
            cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
            var rows = cmd.ExecuteReader();
            var found = rows.HasRows;
            // A null adr skips reading, yet found still reports whether a row matched; with
            // several matches, each row overwrites the same object.
            while (adr != null && rows.Read())
                DbUtils.SqlRead(ref rows, ref adr);
            rows.Close();
            return found;
        }

        // -------------
        // --- WRITE ---
        // -------------

        public static void Write(//
            ref OdbcCommand cmd,
            DbMessage msg,
            ref ClassiAdrDb adr,
            ref object obj,
            bool joined = false)
        {
            DbUtils.Trim(ref adr);

            // Before changing an existing row, it is read again under a write lock: a missing row
            // gives DeletedErr, and a different adr_last_update means another save happened since
            // the caller loaded it, giving ModifiedErr. cmd is used directly afterwards, so it
            // must be a command on an open connection.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                var r = new ClassiAdrDb();
                var found = Search(ref cmd, adr.adr_id, ref r, true);
                if (!found) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (r.adr_last_update != adr.adr_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            // controlli per maschere
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE ||//
                msg == DbMessage.DB_BULK_INS)
            {
                // These required-field checks do not cover DB_REWRITE, DB_DELETE or DB_CLEAR.
                if (string.IsNullOrWhiteSpace(adr.adr_code) == true)
                    throw new RsaException(RsaException.CampoObbligatorioMsg, RsaException.CampoObbligatorioErr);
                if (string.IsNullOrWhiteSpace(adr.adr_name) == true)
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({adr.adr_id}) : desc", //
                        RsaException.CampoObbligatorioErr);
            }

            // secondo l'azione prepara query di aggiornamento
            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, //
                            DbMessage.DB_INSERT, ref adr, "admin.classi_adr");
                        cmd.ExecuteNonQuery();
                        // Reloading after the insert gives adr the stored row, so its
                        // adr_last_update matches the database for the next concurrency check.
                        // Duplicate keys become DuplicateErr carrying the id; other ODBC errors
                        // are rethrown.
                        Reload(ref cmd, ref adr);
                    }
                    catch (OdbcException e)
                    {
                        if (DbUtils.IsDupKeyErr(e))
                            throw new RsaException(RsaException.DuplicateMsg + $" ({adr.adr_id})", //
                                RsaException.DuplicateErr);
                        else throw;
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE: // riscrivi -> per lock/unlock
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, //
                        DbMessage.DB_UPDATE, ref adr, "admin.classi_adr", "WHERE adr_id = ?");
                    // ODBC parameters are positional, so the key added after those from SqlCommand
                    // binds to the final ? in the WHERE clause.
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = adr.adr_id;
                    cmd.ExecuteNonQuery();

                    // The reload refreshes adr_last_update, so writing the same object again
                    // passes the concurrency check.
                    Reload(ref cmd, ref adr);
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    cmd.CommandText = DbUtils.QueryAdapt($"DELETE FROM admin.classi_adr WHERE adr_id = ?");
                    // The lookup parameter from the concurrency check is still on the command and
                    // is cleared before the key is bound.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = adr.adr_id;
                    cmd.ExecuteNonQuery();
                    break;

                // On a duplicate key the insert falls back to an UPDATE of the existing row. Bulk
                // loading skips the concurrency check and the reload, so adr keeps exactly the
                // values passed in.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, //
                            DbMessage.DB_INSERT, ref adr, "admin.classi_adr");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException e)
                    {
                        if (DbUtils.IsDupKeyErr(e))
                        {
                            // quando è biulk fa update non rewrite
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, //
                                    DbMessage.DB_UPDATE, ref adr, "admin.classi_adr", "WHERE adr_id = ?");
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = adr.adr_id;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException e2)
                            {
                                // Only a duplicate-key error from the fallback becomes
                                // DuplicateErr; anything else is rethrown as is.
                                if (DbUtils.IsDupKeyErr(e2))
                                    throw new RsaException(RsaException.DuplicateMsg + $" ({adr.adr_id})", //
                                        RsaException.DuplicateErr);
                                else throw;
                            }
                        }
                        else throw;
                    }
                    break;
            }
        }

        public static void Reload(ref OdbcCommand cmd, ref ClassiAdrDb stf)
        {
            // Search puts stf through DbUtils.Initialize before querying, so when the row is gone
            // and DeletedErr is thrown the caller's object no longer carries the values it had.
            var found = Search(ref cmd, stf.adr_id, ref stf);
            if (!found) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
