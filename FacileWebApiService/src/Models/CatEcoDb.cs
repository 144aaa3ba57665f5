/*
 * Maps rows of the admin.cateco table to CatEcoDb objects and reads, inserts, updates and deletes
 * them over ODBC. Search fills an object by its code, opening and closing its own connection when
 * given no command. Write normalizes and validates an object, then applies the requested change
 * through the caller's command. Reload re-reads the row after a write. Updates, rewrites, deletes
 * and clears first re-read the stored row with the lock string appended and compare
 * eco_last_update, so a row changed or removed since it was loaded is rejected.
 */
using System;
using System.Text.Json.Serialization;
using Newtonsoft.Json;
using System.Data.Odbc;
using static FacileWebApiService.Helpers.DbUtils;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public class CatEcoDb
    {
        public int eco_codice { get; set; }
        public string eco_desc { get; set; }
        public string eco_cod_gesa { get; set; }
        public int eco_rivenditore { get; set; }
        public string eco_user { get; set; }
        /// <summary>
        /// Write compares this value with the stored one as a version check, so it must carry the
        /// value last read from the database.
        /// </summary>
        public DateTime? eco_last_update { get; set; }

        public CatEcoDb()
        {
            CatEcoDb eco = this;
            // Initialize takes its argument by ref, and this cannot be passed by ref, so a local
            // copy of the reference is passed instead.
            DbUtils.Initialize(ref eco);
        }

        public static string GetTableDescription()
        {
            return "Categorie Economiche";
        }

        /// <summary>
        /// Returns whether a row with this code exists. eco may be null to test existence only. A
        /// code of 0 returns true without querying.
        /// </summary>
        public static bool Search(ref OdbcCommand? cmd, int codice, ref CatEcoDb? eco, bool writeLock = false)
        {
            if (eco is not null)
            {
                // Resetting first means a missing row leaves eco at its initialized values rather
                // than stale data from an earlier read.
                DbUtils.Initialize(ref eco);
            }
            if (codice == 0) return true;
            if (cmd is null)
            {
                // With no command given, it opens a connection, recurses with a fresh command on
                // it, and closes the connection before returning the result.
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var cmd1 = new OdbcCommand()
                    {
                        Connection = conn
                    };
                    bool b = Search(ref cmd1, codice, ref eco, writeLock);
                    conn.Close();
                    return b;
                }
            }
            else
            {
                string query = "SELECT * FROM admin.cateco WHERE eco_codice = ?";
                if (writeLock)
                {
                    query = query + DbUtils.GetSearchLockString();
                }
                cmd.CommandText = DbUtils.QueryAdapt(query, 1);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;
                var myData = cmd.ExecuteReader();
                // HasRows is taken before reading, so the result does not depend on whether eco
                // was supplied. If several rows match, the last one read wins.
                var b = myData.HasRows;
                while (eco is not null && myData.Read())
                {
                    DbUtils.SqlRead(ref myData, ref eco);
                }
                myData.Close();
                return b;
            }
        }

        public static void Write(ref OdbcCommand? cmd, DbMessage msg, ref CatEcoDb eco, ref object? obj, bool joined = false)
        {
            // Trimming and uppercasing happen before the version check and the write, so stored
            // strings are always in this normalized form.
            DbUtils.Trim(ref eco);
            DbUtils.ToUpper(ref eco);
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                var eco1 = new CatEcoDb();
                // The stored row is read into a separate object, so eco keeps the caller's values
                // for the comparison and the write.
                if (!Search(ref cmd, eco.eco_codice, ref eco1, true))
                {
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                }
                if (eco1.eco_last_update != eco.eco_last_update)
                {
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }
            }
            // DB_REWRITE is not in this list, so it skips the description check but still gets the
            // version check above.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_INSERT || msg == DbMessage.DB_BULK_INS)
            {
                if (string.IsNullOrWhiteSpace(eco.eco_desc))
                {
                    throw new RsaException(RsaException.CampoObbligatorioMsg + string.Format(" ({0}) : desc", eco.eco_codice), RsaException.CampoObbligatorioErr);
                }

            }
            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    // On a duplicate key the code is raised by one and the insert retried. For
                    // example, if 5 and 6 are taken, it tries 5, then 6, then inserts as 7. eco
                    // ends up holding the code actually used.
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref eco, "admin.cateco");
                            cmd.ExecuteNonQuery();
                            CatEcoDb.Reload(ref cmd, ref eco);
                            break;
                        }
                        catch (OdbcException e)
                        {
                            if (DbUtils.IsDupKeyErr(e))
                            {
                                eco.eco_codice++;
                                continue;
                            }
                            else
                            {
                                throw;
                            }
                        }
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref eco, "admin.cateco", "WHERE eco_codice = ?");
                    // ODBC binds ? markers by position, so the key parameter must be added after
                    // the command text is built, to match the trailing WHERE clause.
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = eco.eco_codice;
                    cmd.ExecuteNonQuery();
                    CatEcoDb.Reload(ref cmd, ref eco);
                    break;

                // An upsert: it inserts and falls back to an update of the same code on a
                // duplicate key. There is no version check, no code increment and no Reload here.
                case DbMessage.DB_BULK_INS:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref eco, "admin.cateco");
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException e)
                    {
                        if (DbUtils.IsDupKeyErr(e))
                        {
                            try
                            {
                                cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref eco, "admin.cateco", "WHERE eco_codice = ?");
                                cmd.Parameters.Add("@numero", OdbcType.Int).Value = eco.eco_codice;
                                cmd.ExecuteNonQuery();
                            }
                            catch (OdbcException ex)
                            {
                                // A duplicate-key error on the fallback update is reported as a
                                // duplicate record that carries the code.
                                if (DbUtils.IsDupKeyErr(ex))
                                {
                                    throw new RsaException(RsaException.DuplicateMsg + string.Format(" ({0})", eco.eco_codice), RsaException.DuplicateErr);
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

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Deletion is refused while any customer row in admin.clienti1 or supplier row
                    // in admin.fornito1 still references this code. Convert.ToInt64 accepts the
                    // count whatever numeric type the driver returns.
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.clienti1 WHERE cli_eco = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = eco.eco_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fornito1 WHERE for_eco = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = eco.eco_codice;
                    if (Convert.ToInt64(cmd.ExecuteScalar()) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.cateco WHERE eco_codice = ?");
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = eco.eco_codice;
                    cmd.ExecuteNonQuery();
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Re-reads the row by eco's code into eco itself, so after a write the object holds the
        /// stored values, including eco_last_update. It throws the deleted error if the row is
        /// gone.
        /// </summary>
        public static void Reload(ref OdbcCommand? cmd, ref CatEcoDb eco)
        {
            if (!Search(ref cmd, eco.eco_codice, ref eco))
            {
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
            }
        }
    }
}
