/*
 * Maps one row of the admin.canali table to an object keyed by the integer can_codice, and reads,
 * writes and deletes that row through ODBC. Search loads a row by key and opens its own connection
 * when it gets no command. Write first compares the caller's record with the stored
 * can_last_update, then validates it and runs the insert, upsert, update or delete chosen by the
 * DbMessage. Reload re-reads the row after a write. Every statement in Write and Reload runs on
 * the caller's single command, so each step sets its own CommandText before executing.
 */
using System;
using System.Data.Odbc;

using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public class CanaliDb
    {
        #region === FIELDS ===

        // table fields
        public int can_codice { get; set; }
        public string can_desc { get; set; }
        public string can_sottocanale_0 { get; set; }
        public string can_sottocanale_1 { get; set; }
        public string can_sottocanale_2 { get; set; }
        public string can_sottocanale_3 { get; set; }
        public string can_sottocanale_4 { get; set; }
        public string can_sottocanale_5 { get; set; }
        public double can_non_usato { get; set; }
        public Int16 can_cessione { get; set; }
        public int can_canale_spec { get; set; }
        public int can_ribalt_sco { get; set; }
        public int can_no_agg_off { get; set; }
        public int can_totale { get; set; }
        public string can_globe { get; set; }
        public string can_froneri { get; set; }
        public string can_udial { get; set; }
        public string can_user { get; set; }
        /// <summary>
        /// Write uses this as a version stamp and compares it with the stored value; with Nullable
        /// comparison, two nulls count as equal, so rows without a stamp always pass that check.
        /// </summary>
        public DateTime? can_last_update { get; set; }

        #endregion

        #region === CTORS ===

        // Costruttore standard (inizializza)
        public CanaliDb()
        {
            // A class cannot pass this by ref, so a local copy of the reference goes to
            // DbUtils.Initialize; if Initialize reassigned that local, this object would not be
            // replaced.
            var self = this;
            DbUtils.Initialize(ref self);
        }

        #endregion

        #region === PUBLIC VIRTUAL METHODS ===

        // Metodo per restituire una descrizione della tabella
        public static string GetTableDescription()
        {
            // Human-readable table name, distinct from the SQL name admin.canali used in the
            // queries.
            return ("Canali");
        }

        #endregion

        #region === STATIC METHODS ===

        // Lettura
        public static bool Search(ref OdbcCommand cmd, Int32 codice, ref CanaliDb can, bool writeLock = false)
        {
            // can is reset before any lookup, so a caller whose key is 0 or has no match gets the
            // object as DbUtils.Initialize leaves it; key 0 also returns true without touching the
            // database.
            string s;
            bool answer;
            OdbcDataReader rd;

            // Inizializza
            if (can != null) DbUtils.Initialize(ref can);

            // Se chiave = 0 ritorna oggetto vuoto
            if (codice == 0) return (true);

            // Esegue query
            if (cmd == null)
            {
                // With no command, a short-lived connection is opened, a command is built on it
                // and the method recurses once into the else branch; the using block disposes the
                // connection even if the query throws.
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString(traceMode: false)))
                {
                    conn.Open();

                    var cmdnew = new OdbcCommand();
                    cmdnew.Connection = conn;
                    bool answer2 = Search(ref cmdnew, codice, ref can, writeLock);
                    conn.Close();

                    return (answer2);
                }
            }
            else
            {
                s = "SELECT * FROM admin.canali WHERE can_codice = ?";
                // Write sets writeLock when it reads the stored row before changing it, and the
                // locking clause comes from DbUtils.
                if (writeLock) s += DbUtils.GetSearchLockString();

                // Esegue query
                cmd.CommandText = DbUtils.QueryAdapt(s, 1);
                // Cleared because, inside Write, the same command still carries the parameters of
                // the previous statement.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
                rd = cmd.ExecuteReader();

                // The result comes from HasRows, so it is true whenever a row matches, even if can
                // is null and nothing is copied.
                answer = rd.HasRows;

                // Lettura
                while ((can != null) && (rd.Read()))
                    DbUtils.SqlRead(ref rd, ref can);
                // Closed before returning because Write and Reload run further statements on this
                // same command.
                rd.Close();

                return (answer);
            }
        }

        // Scrittura
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref CanaliDb can, ref System.Object obj, bool joined = false)
        {
            // Evita errori di allineamento su CAMPI PK
            DbUtils.Trim(ref can);

            // Controlla che il record non sia stato modificato
            if ((msg == DbMessage.DB_UPDATE) || (msg == DbMessage.DB_DELETE) || (msg == DbMessage.DB_CLEAR) ||
                (msg == DbMessage.DB_REWRITE))
            {
                // The stored row is read with a lock into a separate object, so the caller's can
                // is untouched; no row means it was deleted since the caller read it, and a
                // different can_last_update means it was changed since.
                var old = new CanaliDb();

                if (!Search(ref cmd, can.can_codice, ref old, writeLock: true))
                    throw (new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr));

                if (old.can_last_update != can.can_last_update)
                    throw (new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr));
            }

            // Controlli
            switch (msg)
            {
                // Only inserts and updates need a description; DB_BULK_INS is not listed, so bulk
                // rows reach the database without this check.
                case DbMessage.DB_INSERT:
                case DbMessage.DB_UPDATE:

                    // Required fields check
                    if (String.IsNullOrWhiteSpace(can.can_desc))
                        throw (new RsaException(RsaException.CampoObbligatorioMsg + " : desc", RsaException.CampoObbligatorioErr));

                    break;
            }

            // Esegue query
            switch (msg)
            {
                // Messages without a case below land here; only DB_BULK_INS does anything, and any
                // other one leaves the database unchanged.
                default:
                    // Scrittura diretta eventuale
                    if (msg == DbMessage.DB_BULK_INS)
                    {
                        try
                        {
                            // Upsert: it tries an insert and, only on a duplicate-key error,
                            // rewrites the stored row with the same can_codice; unlike DB_INSERT,
                            // the key is never changed and the row is not reloaded.
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref can, "admin.canali");
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException ex2) when (DbUtils.IsDupKeyErr(ex2)) // INSERT : duplicated key
                        {
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref can, "admin.canali", "WHERE can_codice = ?");
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = can.can_codice;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException ex3) when (DbUtils.IsDupKeyErr(ex3)) // UPDATE : duplicate key
                            {
                                // A duplicate-key error from the update itself becomes the domain
                                // duplicate error, while any other failure is rethrown unchanged.
                                throw (new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr));
                            }
                            catch
                            {
                                throw;
                            }
                        }
                        catch
                        {
                            throw;
                        }
                    }

                    break;

                case DbMessage.DB_INSERT:
                    // Retries until an insert succeeds and raises can_codice by one after each
                    // duplicate-key error: with codes 5 and 6 already stored, a record sent as 5
                    // is inserted as 7, and the caller's object keeps the new code.
                    do
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref can, "admin.canali");
                            cmd.ExecuteNonQuery();

                            Reload(ref cmd, ref can); // Ricarica eventuali valori di default dal DB

                            // This break leaves the do-while, not the switch; the break after the
                            // loop then ends the case.
                            break;
                        }
                        catch (OdbcException ex2) when (DbUtils.IsDupKeyErr(ex2))
                        {
                            can.can_codice++;
                        }
                        catch
                        {
                            throw;
                        }
                    }
                    while (true);
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref can, "admin.canali", "WHERE can_codice = ?");
                    // The key is added after SqlCommand has built the statement; ODBC binds ?
                    // markers by position, so it is meant for the WHERE marker that follows any
                    // column markers.
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = can.can_codice;
                    cmd.ExecuteNonQuery();

                    // Copies the stored values back into can, so the object matches the row that
                    // the next Write will compare against.
                    Reload(ref cmd, ref can);
                    break;

                // Deletion is refused while any row of clienti1 (cli_can) or contrfor (cfo_can)
                // holds this code; both counts run before the DELETE, so a refused delete changes
                // nothing.
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Required links / Reference check
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.clienti1 WHERE cli_can = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = can.can_codice;
                    // COUNT(*) can arrive as different numeric types depending on the driver, so
                    // it is converted to Int64 before the comparison.
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw (new RsaException(RsaException.CancelMsg, RsaException.CancelErr));

                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.contrfor WHERE cfo_can = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = can.can_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                        throw (new RsaException(RsaException.CancelMsg, RsaException.CancelErr));

                    // Elimina record
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.canali WHERE can_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = can.can_codice;
                    cmd.ExecuteNonQuery();

                    break;
            }
        }

        // Ricarica
        public static void Reload(ref OdbcCommand cmd, ref CanaliDb can)
        {
            // Re-reads the row into the same object and throws the deleted error when no row
            // matches; with can_codice 0, Search returns true without a query, so the object is
            // only reset.
            if (!Search(ref cmd, can.can_codice, ref can))
                throw (new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr));
        }

        #endregion
    }
}
