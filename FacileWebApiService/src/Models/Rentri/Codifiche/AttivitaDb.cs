/*
 * Maps rows of admin.attivita, keyed by the string rat_id, to objects and writes them back over
 * ODBC. Search reads one row into a caller-supplied instance, optionally with a write lock, and
 * opens its own short-lived connection when given no command. Write first re-reads the stored row
 * to catch concurrent changes, then checks the required fields, then runs the statement chosen by
 * the DbMessage. Inserts and updates end with Reload, so the caller's object holds the stored row,
 * including the rat_last_update that the next change is compared against.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models.Rentri.Codifiche
{
    // =================== Table [attivita] ===================

    public class AttivitaDb
    {
        public string rat_id { get; set; }
        public string rat_code { get; set; }
        public string rat_name { get; set; }
        public string rat_user { get; set; }
        public DateTime? rat_created_at { get; set; }
        public DateTime? rat_last_update { get; set; }

        public AttivitaDb()
        {
            // The instance is copied into a local because this cannot be passed by ref inside a
            // class.
            var self = this;
            DbUtils.Initialize(ref self);
        }

        // ------------
        // --- READ ---
        // ------------

        public static bool Search(//
            ref OdbcCommand cmd,
            string codice,
            ref AttivitaDb rat,
            bool writeLock = false)
        {
            // vuole o un'istanza nuova vuota o nulla
            if (rat != null) DbUtils.Initialize(ref rat);

            // A blank or whitespace code returns true without querying, so a true result alone
            // does not prove a row exists; rat has then only been through DbUtils.Initialize.
            if (string.IsNullOrWhiteSpace(codice)) return true;
            if (cmd is null)
            {
                // With no command, a connection is opened just for this lookup and the method
                // calls itself with a command bound to it; any lock asked for through writeLock is
                // taken on that connection, which is closed before the result is returned.
                using (var cnn = new OdbcConnection(DbUtils.GetConnectionString(0, false)))
                {
                    cnn.Open();
                    var cmd2 = new OdbcCommand { Connection = cnn };
                    var rtn = Search(ref cmd2, codice, ref rat, writeLock);
                    cnn.Close();
                    return rtn;
                }
            }

            string q = $"SELECT * FROM admin.attivita WHERE rat_id = ?";
            if (writeLock) q += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(q, 1L, 0L);
            cmd.Parameters.Clear();
            // The code is trimmed before binding, so " A1 " and "A1" look up the same row.
            cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = codice.Trim();
            var rows = cmd.ExecuteReader();
            // found is taken before any read and is returned even when rat is null, so a null rat
            // turns the call into a pure existence test.
            var found = rows.HasRows;
            // Every matching row is read into the same object, so if several rows came back the
            // last one read is what the caller sees.
            while (rat != null && rows.Read())
                DbUtils.SqlRead(ref rows, ref rat);
            rows.Close();
            return found;
        }

        // -------------
        // --- WRITE ---
        // -------------

        public static void Write(//
            ref OdbcCommand cmd,
            DbMessage msg,
            ref AttivitaDb rat,
            ref object obj,
            bool joined = false)
        {
            DbUtils.Trim(ref rat);

            // This is an optimistic concurrency check: the stored row is re-read under a write
            // lock and must still exist and carry the rat_last_update the caller loaded. Example:
            // the caller read the row at T1, someone else then saved it at T2; T2 differs from T1,
            // so ModifiedErr is thrown and nothing is written. The statements below use cmd
            // directly, so it must already be bound to an open connection.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                var r = new AttivitaDb();
                var found = Search(ref cmd, rat.rat_id, ref r, true);
                if (!found) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (r.rat_last_update != rat.rat_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            // controlli per maschere
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE ||//
                msg == DbMessage.DB_BULK_INS)
            {
                // DB_REWRITE is not in this check, so a rewrite goes through with a blank code or
                // name; delete and clear need only the key.
                if (string.IsNullOrWhiteSpace(rat.rat_code) == true)
                    throw new RsaException(RsaException.CampoObbligatorioMsg, RsaException.CampoObbligatorioErr);
                // Unlike the code error, this message carries the id and a ": desc" tag.
                if (string.IsNullOrWhiteSpace(rat.rat_name) == true)
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({rat.rat_id}) : desc", //
                        RsaException.CampoObbligatorioErr);
            }

            // secondo l'azione prepara query di aggiornamento
            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, //
                            DbMessage.DB_INSERT, ref rat, "admin.attivita");
                        cmd.ExecuteNonQuery();
                        // Reload fills rat with the stored row so a later update's concurrency
                        // check has the right rat_last_update. A duplicate key is turned into
                        // DuplicateErr naming the id; any other ODBC error propagates unchanged.
                        Reload(ref cmd, ref rat);
                    }
                    catch (OdbcException e)
                    {
                        if (DbUtils.IsDupKeyErr(e))
                            throw new RsaException(RsaException.DuplicateMsg + $" ({rat.rat_id})", //
                                RsaException.DuplicateErr);
                        else throw;
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE: // riscrivi -> per lock/unlock
                    // Update and rewrite run the same UPDATE. The key is appended after the
                    // parameters SqlCommand placed, and because ODBC binds ? markers by position
                    // it fills the trailing WHERE marker.
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, //
                        DbMessage.DB_UPDATE, ref rat, "admin.attivita", "WHERE rat_id = ?");
                    cmd.Parameters.Add("@numero", OdbcType.VarChar).Value = rat.rat_id;
                    cmd.ExecuteNonQuery();

                    Reload(ref cmd, ref rat);
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    cmd.CommandText = DbUtils.QueryAdapt($"DELETE FROM admin.attivita WHERE rat_id = ?");
                    // Clearing is needed because the command still holds the lookup parameter left
                    // by the concurrency check.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = rat.rat_id;
                    cmd.ExecuteNonQuery();
                    break;

                // Bulk insert behaves as an upsert, with no concurrency check and no Reload:
                // importing "X" when an "X" row already exists makes the INSERT fail on the key,
                // and the existing row is then updated from rat.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, //
                            DbMessage.DB_INSERT, ref rat, "admin.attivita");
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
                                    DbMessage.DB_UPDATE, ref rat, "admin.attivita", "WHERE rat_id = ?");
                                cmd.Parameters.Add("@numero", OdbcType.VarChar).Value = rat.rat_id;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException e2)
                            {
                                // A duplicate-key error from the fallback update is also reported
                                // as DuplicateErr; other errors from either statement propagate.
                                if (DbUtils.IsDupKeyErr(e2))
                                    throw new RsaException(RsaException.DuplicateMsg + $" ({rat.rat_id})", //
                                        RsaException.DuplicateErr);
                                else throw;
                            }
                        }
                        else throw;
                    }
                    break;
            }
        }

        public static void Reload(ref OdbcCommand cmd, ref AttivitaDb stf)
        {
            // stf goes back through Search, which runs it through DbUtils.Initialize before
            // querying, so when DeletedErr is thrown the object already holds no values from the
            // old row.
            var found = Search(ref cmd, stf.rat_id, ref stf);
            if (!found) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
