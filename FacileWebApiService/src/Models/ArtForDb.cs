/*
 * Reads and writes rows of admin.artfor, keyed by supplier article code, supplier number and
 * article code. A read can optionally be joined to the supplier and article tables to pick up
 * their descriptions. Search reads one row, plain or joined. Write checks the stored row for
 * concurrent change, runs the insert, update or delete and reloads the instance; on insert or a
 * key-changing update it also sets flags on the linked admin.artanag row. ExcludeFields keeps the
 * two join-only properties out of generated SQL and out of plain reads.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using System;
using System.Collections.Generic;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    public class ArtForDb
    {
        public string afo_artfor { get; set; }
        public int afo_forn { get; set; }
        public string afo_codart { get; set; }
        public string afo_user { get; set; }
        public DateTime? afo_created_at { get; set; }
        public DateTime? afo_last_update { get; set; }

        // Campi di join
        public string ana_desc1 { get; set; }
        public string for_desc { get; set; }

        /// <summary>
        /// GetJoinExcludeFields hands out this same list instance, so a change made through it
        /// alters what Search and Write skip.
        /// </summary>
        private static readonly List<string> ExcludeFields = new List<string> {"ana_desc1", "for_desc"};
        /// <summary>
        /// Ends without a WHERE clause; Search appends its key filter. The LEFT JOINs keep an
        /// artfor row that has no matching supplier or article, with the description columns coming
        /// back NULL.
        /// </summary>
        private static readonly string JoinQuery = @"
		SELECT artfor.*, ana_desc1, for_desc
		FROM admin.artfor
		LEFT JOIN admin.fornito1 ON afo_forn = for_codice
		LEFT JOIN admin.artanag  ON afo_codart = ana_codice
		";
        /// <summary>
        /// Copies this into a local because a class cannot pass this by ref.
        /// </summary>
        public ArtForDb()
        {
            ArtForDb item = this;
            DbUtils.Initialize(ref item);
        }

        public static string GetTableDescription()
        {
            return "Articoli Fornitori";
        }

        public static string GetJoinQuery()
        {
            return JoinQuery;
        }

        public static List<string> GetJoinExcludeFields()
        {
            return ExcludeFields;
        }

        /// <summary>
        /// Returns HasRows, so afo may be null to test existence only; a non-null afo is
        /// initialised first. Both string keys are trimmed and must not be null.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, string artFor, int codFor, string codArt, ref ArtForDb afo, bool joined = false, bool writeLock = false)
        {
            string s_ArtFor = artFor.Trim();
            string s_CodArt = codArt.Trim();

            if (afo != null)
                DbUtils.Initialize(ref afo);

            if (cmd == null)
            {
                using (OdbcConnection Cnn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    Cnn.Open();
                    OdbcCommand Cmd = new OdbcCommand() { Connection = Cnn };
                    bool tRet = Search(ref Cmd, s_ArtFor, codFor, s_CodArt, ref afo, joined, writeLock);
                    Cnn.Close();
                    return tRet;
                }
            }
            else
            {
                string qry;
                if (!joined)
                    qry = "SELECT * FROM admin.artfor WHERE afo_artfor = ? AND afo_forn = ? AND afo_codart = ?";
                else
                    qry = GetJoinQuery() + " WHERE afo_artfor = ? AND afo_forn = ? AND afo_codart = ?";
                // The lock string is added only to the plain query, so a joined search never
                // locks. Write's concurrency check therefore searches with joined set to false.
                if (writeLock && !joined)
                    qry += DbUtils.GetSearchLockString();

                cmd.CommandText = DbUtils.QueryAdapt(qry, 1L, 0L);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("artfor", OdbcType.VarChar).Value = s_ArtFor;
                cmd.Parameters.Add("codfor", OdbcType.Int).Value = codFor;
                cmd.Parameters.Add("codart", OdbcType.VarChar).Value = s_CodArt;
                OdbcDataReader objReader = cmd.ExecuteReader();
                bool tRet = objReader.HasRows;
                while (afo != null && objReader.Read())
                    DbUtils.SqlRead(ref objReader, ref afo, joined ? null : ExcludeFields);
                objReader.Close();
                return tRet;
            }
        }
        
        /// <summary>
        /// cmd must be non-null, because the write branches use it directly. Values are trimmed but
        /// not upper-cased. afoDb stays blank on insert; for other messages it holds the locked
        /// stored row, which the update branch compares later.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref ArtForDb afo, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref afo);
            ArtForDb afoDb = new ArtForDb();
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {   
                // A missing row raises the Deleted error, and a differing afo_last_update raises
                // the Modified error.
                if (!Search(ref cmd, afo.afo_artfor, afo.afo_forn, afo.afo_codart, ref afoDb, false, true))  // senza join - writeLock
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);

                if (afoDb.afo_last_update != afo.afo_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    try
                    {
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref afo, "admin.artfor", exclude: ExcludeFields);
                        cmd.ExecuteNonQuery();

                        // Refills afo from the table, including the descriptions when joined is
                        // set.
                        Reload(ref cmd, ref afo, joined);

                        // Sets all four ana_trasf flags on the article named by afo_codart, with
                        // ana_last_update from the database's Now() and ana_user from the startup
                        // user or NULL. This runs inside the try, so a duplicate-key error here is
                        // also reported as Duplicate.
                        cmd.CommandText = DbUtils.QueryAdapt("UPDATE admin.artanag"
                                                              + " SET ana_trasf1 = ?, ana_trasf2 = ?, ana_trasf3 = ?, ana_trasf4 = ?"
                                                              + ", ana_last_update = Now(), ana_user = ?"
                                                              + " WHERE ana_codice = ?");
                        // Cleared because Reload left its search parameters on cmd and the
                        // placeholders are positional.
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("tr1", OdbcType.Bit).Value = true;
                        cmd.Parameters.Add("tr2", OdbcType.Bit).Value = true;
                        cmd.Parameters.Add("tr3", OdbcType.Bit).Value = true;
                        cmd.Parameters.Add("tr4", OdbcType.Bit).Value = true;
                        cmd.Parameters.Add("user", OdbcType.VarChar).Value = (object)DbUtils.GetStartupOptions().User ?? DBNull.Value;
                        cmd.Parameters.Add("codart", OdbcType.VarChar).Value = afo.afo_codart;
                        cmd.ExecuteNonQuery();
                    }
                    catch (OdbcException oEx)
                    {
                        if (DbUtils.IsDupKeyErr(oEx))
                            throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
                        else
                            throw;
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    try
                    {
                        // artChanged is true when the stored afo_artfor or afo_codart differs from
                        // the incoming value under String.Compare, which is case-sensitive and
                        // culture-aware.
                        bool artChanged = String.Compare(afoDb.afo_artfor, afo.afo_artfor) != 0;
                        if (String.Compare(afoDb.afo_codart, afo.afo_codart) != 0)
                            artChanged = true;

                        // The key parameters are appended after whatever SqlCommand added, in the
                        // order of the three WHERE placeholders.
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref afo, "admin.artfor"
                                                                 , " WHERE afo_artfor = ?"
                                                                 + " AND afo_forn = ? AND afo_codart = ?", exclude: ExcludeFields);
                        cmd.Parameters.Add("artfor", OdbcType.VarChar).Value = afo.afo_artfor;
                        cmd.Parameters.Add("codfor", OdbcType.Int).Value = afo.afo_forn;
                        cmd.Parameters.Add("codart", OdbcType.VarChar).Value = afo.afo_codart;
                        cmd.ExecuteNonQuery();

                        Reload(ref cmd, ref afo, joined);

                        // Only DB_UPDATE marks the article; DB_REWRITE saves the row without
                        // touching admin.artanag. The & evaluates both sides but gives the same
                        // result as &&.
                        if (msg == DbMessage.DB_UPDATE & artChanged)
                        {
                            cmd.CommandText = DbUtils.QueryAdapt("UPDATE admin.artanag"
                                                                  + " SET ana_trasf1 = ?, ana_trasf2 = ?, ana_trasf3 = ?, ana_trasf4 = ?"
                                                                  + ", ana_last_update = Now(), ana_user = ?"
                                                                  + " WHERE ana_codice = ?");
                            cmd.Parameters.Clear();
                            cmd.Parameters.Add("tr1", OdbcType.Bit).Value = true;
                            cmd.Parameters.Add("tr2", OdbcType.Bit).Value = true;
                            cmd.Parameters.Add("tr3", OdbcType.Bit).Value = true;
                            cmd.Parameters.Add("tr4", OdbcType.Bit).Value = true;
                            cmd.Parameters.Add("user", OdbcType.VarChar).Value = (object)DbUtils.GetStartupOptions().User ?? DBNull.Value;
                            cmd.Parameters.Add("codart", OdbcType.VarChar).Value = afo.afo_codart;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    catch (OdbcException oEx)
                    {
                        if (DbUtils.IsDupKeyErr(oEx))
                            throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
                        else
                            throw;
                    }
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    {
                        // Removes the row by its key; admin.artanag is not touched and nothing is
                        // reloaded.
                        cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.artfor"
                                                              + " WHERE afo_artfor = ?"
                                                              + " AND afo_forn = ? AND afo_codart = ?");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("artfor", OdbcType.VarChar).Value = afo.afo_artfor;
                        cmd.Parameters.Add("codfor", OdbcType.Int).Value = afo.afo_forn;
                        cmd.Parameters.Add("codart", OdbcType.VarChar).Value = afo.afo_codart;
                        cmd.ExecuteNonQuery();
                    }
                    break;
            }
        }

        /// <summary>
        /// Re-reads afo in place by its own key, joined or plain as asked. Throws the Deleted error
        /// if no row matches.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref ArtForDb afo, bool joined)
        {
            if (!Search(ref cmd, afo.afo_artfor, afo.afo_forn, afo.afo_codart, ref afo, joined))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }
    }
}
