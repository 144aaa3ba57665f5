/*
 * Maps rows of the admin.nazioni1 table to a record object and provides lookups and writes over
 * it. Each lookup either uses the caller's command or, when the command is null, opens its own
 * connection from connection string 0 and calls itself again. Results are copied into the caller's
 * record through DbUtils.SqlRead. Write checks the stored last-update stamp before changing or
 * removing a row, requires code and description on inserts and updates, and reloads the record
 * afterwards. Delete and clear refuse to remove a row that other tables still reference.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// Holds one row of admin.nazioni1. The property names match the column names used in the
    /// queries below.
    /// </summary>
    public class NazioniDb
    {
        public String naz_codice { get; set; }
        public String naz_desc { get; set; }
        public int naz_row { get; set; }
        public String naz_des_naz { get; set; }
        public int naz_codiso { get; set; }
        public String naz_codalpha2 { get; set; }
        public String naz_codschps { get; set; }
        public bool naz_disabled { get; set; }
        public String naz_user { get; set; }
        /// <summary>
        /// Serves as the concurrency stamp in Write: the caller's value must equal the stored one,
        /// and two nulls count as equal.
        /// </summary>
        public DateTime? naz_last_update { get; set; }
        public String naz_cod_unico { get; set; }
        public bool naz_fisc_privileg { get; set; }
        public bool naz_ue { get; set; }
        //
        // Constructors
        //
        public NazioniDb()
        {
            // `this` cannot be passed by ref, so a local copy of the reference is passed. If
            // Initialize reassigned the local, the object being built would not change.
            NazioniDb naz = this;
            DbUtils.Initialize<NazioniDb>(ref naz);
        }

        //
        // Table Description (human readable)
        //
        public static String GetTableDescription() { return "Nazioni"; }

        //
        // SqlSearchStruct methods
        //
        public static bool Search(ref OdbcCommand cmd, String codice, ref NazioniDb naz, bool writeLock = false)
        {
            // Resets the caller's record before the query. On an empty code or a missing row the
            // caller gets initialized values, not leftovers from an earlier lookup.
            if (naz != null)
                DbUtils.Initialize<NazioniDb>(ref naz);

            // An empty code counts as found and runs no query.
            if (codice == "")
                return (true);

            // With no command, a connection is opened from connection string 0 and the search
            // repeats with a fresh command. The using block disposes the connection even if the
            // query throws.
            if (cmd == null)
            {
                bool rc;
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand() { Connection = cn };
                    rc = Search(ref cm, codice, ref naz, writeLock);
                    cn.Close();
                }
                return (rc);
            }
            String query;
            // The code is inlined through SqlQuote rather than bound as a parameter.
            // DbUtils.QueryAdapt is applied to the finished text.
            query = "SELECT * FROM " + "admin" + ".nazioni1 " +
                    "WHERE naz_codice = " + codice.SqlQuote();
            // Write passes true here so the row read for its concurrency check carries the lock
            // clause from DbUtils.
            if (writeLock)
                query += DbUtils.GetSearchLockString();
            cmd.CommandText = DbUtils.QueryAdapt(query);
            cmd.Parameters.Clear();
            OdbcDataReader rdr = cmd.ExecuteReader();
            // HasRows is read before any Read, so the result reports existence even when naz is
            // null. If several rows match, each Read overwrites the record and the last row wins.
            bool ret = rdr.HasRows;
            while ((naz != null) && (rdr.Read()))
                DbUtils.SqlRead<NazioniDb>(ref rdr, ref naz);
            rdr.Close();
            return (ret);
        }

        /// <summary>
        /// Matches naz_desc with LIKE, so the record receives the last matching row. The result
        /// only says whether any row matched.
        /// </summary>
        public static bool SearchByDesc(ref OdbcCommand cmd, String desc, ref NazioniDb naz)
        {
            if (naz != null)
                DbUtils.Initialize<NazioniDb>(ref naz);

            if (desc == "")
                return (true);

            if (cmd == null)
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand() { Connection = cn };
                    // Returning inside the using block still disposes the connection.
                    return (SearchByDesc(ref cm, desc, ref naz));
                }
            }
            else
            {
                String query;
                query = "SELECT * FROM " + "admin" + ".nazioni1 " +
                        "WHERE naz_desc LIKE " + desc.SqlQuote(false, true);
                cmd.CommandText = DbUtils.QueryAdapt(query);
                cmd.Parameters.Clear();
                OdbcDataReader rdr = cmd.ExecuteReader();
                bool ret = rdr.HasRows;
                while ((naz != null) && (rdr.Read()))
                    DbUtils.SqlRead<NazioniDb>(ref rdr, ref naz);
                rdr.Close();
                return (ret);
            }
        }

        /// <summary>
        /// Tries three lookups in turn and stops at the first that finds a row. It looks up
        /// naz_codice first. If that fails and the code has at most two characters, it tries
        /// naz_codalpha2. If that also fails and the code is all digits, it tries naz_codiso.
        /// Example: "IT" misses on naz_codice and is found by alpha-2. "4" misses twice and is then
        /// looked up as ISO 4.
        /// </summary>
        public static bool FullSearch(ref OdbcCommand cmd, String codice, ref NazioniDb naz)
        {
            if (naz != null)
                DbUtils.Initialize<NazioniDb>(ref naz);

            if (codice == "")
                return (true);

            if (cmd == null)
            {
                using (OdbcConnection cn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    cn.Open();
                    OdbcCommand cm = new OdbcCommand() { Connection = cn };
                    bool rc = FullSearch(ref cm, codice, ref naz);
                    cn.Close();
                    return (rc);
                }
            }
            // Trimming happens after the empty check, so a blank code is trimmed to "" and still
            // queried.
            codice = codice.Trim();
            String query;
            query = "SELECT * FROM " + "admin" + ".nazioni1 " +
                    "WHERE naz_codice = " + codice.SqlQuote();
            cmd.CommandText = DbUtils.QueryAdapt(query);
            cmd.Parameters.Clear();
            OdbcDataReader rdr = cmd.ExecuteReader();
            bool ret = rdr.HasRows;
            while ((naz != null) && (rdr.Read()))
                DbUtils.SqlRead<NazioniDb>(ref rdr, ref naz);
            rdr.Close();
            // A code longer than two characters only tries naz_codice.
            if (!ret && (codice.Length <= 2))
            {
                query = "SELECT * FROM " + "admin" + ".nazioni1 " +
                        "WHERE naz_codalpha2 = " + codice.SqlQuote();
                cmd.CommandText = DbUtils.QueryAdapt(query);
                cmd.Parameters.Clear();
                rdr = cmd.ExecuteReader();
                ret = rdr.HasRows;
                while ((naz != null) && (rdr.Read()))
                    DbUtils.SqlRead<NazioniDb>(ref rdr, ref naz);
                rdr.Close();
                if (!ret && (codice.AllDigits()))
                {
                    query = "SELECT * FROM " + "admin" + ".nazioni1 " +
                            "WHERE naz_codiso = ?";
                    cmd.CommandText = DbUtils.QueryAdapt(query);
                    cmd.Parameters.Clear();
                    // The code has at most two digits here, so Int32.Parse gets a value from 0 to
                    // 99. The ISO lookup is the only one that binds its value as a parameter.
                    cmd.Parameters.Add("@codiso", OdbcType.Int).Value = Int32.Parse(codice);
                    rdr = cmd.ExecuteReader();
                    ret = rdr.HasRows;
                    while ((naz != null) && (rdr.Read()))
                        DbUtils.SqlRead<NazioniDb>(ref rdr, ref naz);
                    rdr.Close();
                }
            }
            return (ret);
        }

        //
        // SqlCommand wrapper methods
        //
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref NazioniDb naz, ref object obj, bool joined = false)
        {
            // Trims the record's fields first, so validation and the stored values both use
            // trimmed strings.
            DbUtils.Trim<NazioniDb>(ref naz);
            // Optimistic concurrency check. The stored row is read with a lock into a separate
            // record, leaving the caller's record untouched. A missing row raises DeletedErr. A
            // different naz_last_update raises ModifiedErr, meaning someone changed the row after
            // the caller read it.
            if ((msg == DbMessage.DB_UPDATE) || (msg == DbMessage.DB_DELETE) ||
                (msg == DbMessage.DB_CLEAR) || (msg == DbMessage.DB_REWRITE))
            {
                NazioniDb naz1 = new NazioniDb();
                if (!Search(ref cmd, naz.naz_codice, ref naz1, true))
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                if (naz1.naz_last_update != naz.naz_last_update)
                {
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }
            }
            // Bulk insert is validated like insert and update, but it skips the concurrency check
            // above.
            if ((msg == DbMessage.DB_INSERT) || (msg == DbMessage.DB_UPDATE) || (msg == DbMessage.DB_BULK_INS))
            {
                if (String.IsNullOrWhiteSpace(naz.naz_codice))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + " (" + naz.naz_codice + ") : desc",
                                           RsaException.CampoObbligatorioErr);
                if (String.IsNullOrWhiteSpace(naz.naz_desc))
                    throw new RsaException(RsaException.CampoObbligatorioMsg + " (" + naz.naz_codice + ") : desc",
                                           RsaException.CampoObbligatorioErr);
            }
            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    cmd.CommandText = DbUtils.SqlCommand<NazioniDb>(ref cmd, DbMessage.DB_INSERT, ref naz, "admin.nazioni1");
                    cmd.ExecuteNonQuery();
                    // Reloads the record so it holds the stored row, including the naz_last_update
                    // that the next update will be checked against.
                    Reload(ref cmd, ref naz);
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    // REWRITE is sent as an UPDATE. ODBC binds `?` markers by position, so the key
                    // parameter is added after any parameters SqlCommand put on the command,
                    // matching the WHERE marker at the end of the text.
                    cmd.CommandText = DbUtils.SqlCommand<NazioniDb>(ref cmd, DbMessage.DB_UPDATE, ref naz, "admin.nazioni1", "WHERE naz_codice = ?");
                    cmd.Parameters.Add("@numero", OdbcType.VarChar).Value = naz.naz_codice;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref naz);
                    break;

                // Works as an upsert. A duplicate-key failure on insert retries as an update by
                // code. A duplicate-key failure on that update becomes DuplicateErr, and any other
                // ODBC error is rethrown. Unlike INSERT and UPDATE, this case does not reload the
                // record.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand<NazioniDb>(ref cmd, DbMessage.DB_INSERT, ref naz, "admin.nazioni1");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException dup)
                    {
                        if (DbUtils.IsDupKeyErr(dup))
                        {
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand<NazioniDb>(ref cmd, DbMessage.DB_UPDATE, ref naz, "admin.nazioni1", "WHERE naz_codice = ?");
                                cmd.Parameters.Add("@numero", OdbcType.VarChar).Value = naz.naz_codice;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException upd)
                            {
                                if (DbUtils.IsDupKeyErr(upd))
                                {
                                    throw new RsaException(RsaException.DuplicateMsg + " (" + naz.naz_codice + ")",
                                                           RsaException.DuplicateErr);
                                }
                                throw;
                            }
                        }
                        else
                            throw;
                    }
                    break;

                // Before deleting, checks artdesc, artnote, clienti1 and fornito1 for rows using
                // this code. Any nonzero count throws CancelErr and leaves the row in place.
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM " + "admin" + ".artdesc WHERE ard_codnaz = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = naz.naz_codice;
                    // Convert.ToInt64 accepts whichever numeric type the driver returns for
                    // COUNT(*).
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg,
                                               RsaException.CancelErr);
                    }
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM " + "admin" + ".artnote WHERE txa_codnaz = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = naz.naz_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg,
                                               RsaException.CancelErr);
                    }
                    // The query has two markers, one per column, so the same code is bound twice
                    // in order.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM " + "admin" + ".clienti1 WHERE cli_naz = ? OR cli_naz_doc = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@cod1", OdbcType.VarChar).Value = naz.naz_codice;
                    cmd.Parameters.Add("@cod2", OdbcType.VarChar).Value = naz.naz_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg,
                                               RsaException.CancelErr);
                    }
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM " + "admin" + ".fornito1 WHERE for_naz = ? OR for_naz_doc = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@cod1", OdbcType.VarChar).Value = naz.naz_codice;
                    cmd.Parameters.Add("@cod2", OdbcType.VarChar).Value = naz.naz_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg,
                                               RsaException.CancelErr);
                    }
                    // Reached only when all four reference counts were zero.
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM " + "admin" + ".nazioni1 WHERE naz_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.VarChar).Value = naz.naz_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Re-reads the record in place through Search, which resets it first. If the row has gone,
        /// it throws DeletedErr. No lock is taken.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref NazioniDb naz)
        {
            if (!Search(ref cmd, naz.naz_codice, ref naz))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
