/*
 * Maps rows of the agent table (admin.agenti1) to and from the AgentiDb object over ODBC,
 * optionally joined with the zone, area-chief and image tables for extra descriptive columns.
 * Search and Check read by code, and Write applies insert, update, rewrite, bulk insert and delete
 * messages. Every static method takes the command by ref and, where it opens no connection itself,
 * reuses that command's connection, so callers can run several calls on one connection. Write
 * calls Search before changing a row, to check that the row still exists and is unchanged, and
 * calls Reload afterwards to refresh the object from the database.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Odbc;
using System.Runtime.CompilerServices;
using System.Web;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public class AgentiDb
    {
        /// <summary>
        /// Primary key; Write's insert branch may change it when the chosen code already exists.
        /// </summary>
        public int age_codice { get; set; }
        public int age_zon { get; set; }
        public string age_citta { get; set; }
        public string age_cap { get; set; }
        public string age_prov { get; set; }
        public string age_tel { get; set; }
        public string age_da { get; set; }
        public string age_user { get; set; }
        /// <summary>
        /// Compared with the stored value before update, rewrite or delete, so a caller must send
        /// back the value it last read.
        /// </summary>
        public DateTime? age_last_update { get; set; }
        public double age_pro_0 { get; set; }
        public double age_pro_1 { get; set; }
        public double age_pro_2 { get; set; }
        public double age_pro_3 { get; set; }
        public double age_pro_4 { get; set; }
        public double age_pro_5 { get; set; }
        public double age_pro_6 { get; set; }
        public double age_pro_7 { get; set; }
        public double age_pro_8 { get; set; }
        public double age_pro_9 { get; set; }
        public double age_pro_10 { get; set; }
        public double age_pro_11 { get; set; }
        public double age_pro_12 { get; set; }
        public double age_pro_13 { get; set; }
        public double age_pro_14 { get; set; }
        public string age_piva { get; set; }
        public string age_codfis { get; set; }
        public string age_cod_gesa { get; set; }
        public string age_password { get; set; }
        public int age_no_ftp_check { get; set; }
        public string age_targa { get; set; }
        public string age_desc { get; set; }
        public string age_indirizzo { get; set; }
        public string age_email { get; set; }
        public DateTime? age_last_exp_tablet { get; set; }
        public int age_cpr { get; set; }
        public bool age_maturato_al_saldo { get; set; }
        public string age_cel { get; set; }
        public string age_note { get; set; }
        /// <summary>
        /// This and the next two properties come from the joined tables and have no column in
        /// agenti1.
        /// </summary>
        public string zon_desc { get; set; }
        public string cpr_desc { get; set; }
        public string img_data { get; set; }

        /// <summary>
        /// Names the joined-only properties so that SqlRead skips them on unjoined reads and
        /// SqlCommand leaves them out of generated INSERT and UPDATE statements.
        /// </summary>
        private static readonly List<string> ExcludeFields = new List<string> { "zon_desc", "cpr_desc", "img_data" };

        /// <summary>
        /// Sets every property to DbUtils' initial values, so a new object never starts with the
        /// language defaults alone.
        /// </summary>
        public AgentiDb()
        {
            var self = this;
            DbUtils.Initialize(ref self);
        }

        /// <summary>
        /// Base SELECT for joined reads; the LEFT JOINs keep agents whose zone or area chief has no
        /// matching row, and zon_desc or cpr_desc then read as NULL.
        /// </summary>
        private static readonly string JoinQuery = @"
			SELECT agenti1.*, zon_desc, cpr_desc, img_data 
			FROM admin.agenti1 
			LEFT JOIN admin.zone ON (age_zon = zon_codice) 
			LEFT JOIN admin.capiarea ON(age_cpr = cpr_codice)";

        /// <summary>
        /// Appends a join on the image table to the base query; the image key is '_age', the code
        /// padded to 10 digits, then '_', so code 42 gives '_age0000000042_'. Write's delete builds
        /// the same key with the D10 format.
        /// </summary>
        public static string GetJoinQuery()
        {
            string joinQuery;

            // The two variants differ only in the syntax used to turn the integer code into text:
            // CONVERT for FairCom, CAST for other engines.
            if (DbUtils.GetStartupOptions().DbType == (int)RsaDbType.FAIRCOM_DB)
            {
                joinQuery = @"
		LEFT JOIN admin.artimag2 ON '_age' || LPAD(CONVERT(VARCHAR(10), age_codice), 10, '0') || '_' = img_codice AND img_formato = 1";
            }
            else
            {
                joinQuery = @"
		LEFT JOIN admin.artimag2 ON '_age'  || LPAD(CAST(age_codice AS VARCHAR), 10, '0') || '_' = img_codice AND img_formato = 1";
            }

            return JoinQuery + joinQuery;
        }

        public static List<string> GetJoinExcludeFields()
        {
            return ExcludeFields;
        }

        public static string GetTableDescription()
        {
            return "Agenti";
        }

        /// <summary>
        /// Returns whether a row with this code exists and, when age is not null, fills age from
        /// it; with age null it is only an existence test.
        /// </summary>
        public static bool Search (ref OdbcCommand cmd, int codice, ref AgentiDb age, bool joined = false, bool writeLock = false)
        {
            // Resets the target first, so a missing row leaves age at its initial values rather
            // than at stale data.
            if (age != null)
            {
                DbUtils.Initialize(ref age);
            }

            // Code 0 is treated as found without any query, and age keeps its initial values.
            if (codice == 0)
            {
                return true;
            }

            bool result;

            // With no command, opens a connection of its own, runs the same search on a new
            // command, and closes the connection; the caller's cmd stays null.
            if (cmd == null)
            {
                using (var cnn = new OdbcConnection
                       {
                           ConnectionString = DbUtils.GetConnectionString(0)
                       })
                {
                    cnn.Open();

                    var cmdWithCnn = new OdbcCommand
                    {
                        Connection = cnn
                    };

                    result = Search(ref cmdWithCnn, codice, ref age, joined, writeLock);

                    cnn.Close();
                }
            }
            else
            {
                string sqlCommand;

                if (!joined)
                {
                    sqlCommand = "SELECT * FROM admin.agenti1 WHERE age_codice = ?" ;
                }
                else
                {
                	sqlCommand = GetJoinQuery() + " WHERE age_codice = ?" ;
                }

                // The lock clause is only added to the plain query, so a joined search never takes
                // a write lock even when writeLock is true.
                if (writeLock && !joined)
                {
                    sqlCommand += DbUtils.GetSearchLockString();
                }

                // Clears parameters left by an earlier use of the shared command, because the
                // single ? placeholder takes the first parameter.
                cmd.Parameters.Clear();
                cmd.CommandText = DbUtils.QueryAdapt(sqlCommand, 1, 0);
                var parCodice = cmd.Parameters.Add("@codice", OdbcType.Int);
                parCodice.Value = codice;
                OdbcDataReader sqlReader = cmd.ExecuteReader();

                // Taken before reading, so the result holds even when age is null and no row is
                // read.
                result = sqlReader.HasRows;

                // Should the query return several rows, each is read into the same object and the
                // last one remains.
                while (age != null && sqlReader.Read())
	            {
                    if (joined)
                    {
		                DbUtils.SqlRead(ref sqlReader, ref age);
                    }
                    else
                    {
		                // Unjoined rows have no zon_desc, cpr_desc or img_data columns, so those
		                // properties are skipped and keep their initial values.
		                DbUtils.SqlRead(ref sqlReader, ref age, ExcludeFields);
                    }
	            }

                sqlReader.Close();
            }

            return result;
        }

        /// <summary>
        /// Existence test that selects only the key and appends the lock clause for the given type,
        /// so the row can be locked without loading it.
        /// </summary>
        public static bool Check(ref OdbcCommand cmd, int codice, LockType type)
        {
            var result = false;

            // Same shortcut as Search: code 0 counts as present and runs no query.
            if (codice == 0)
            {
                return true;
            }

            if (cmd == null)
            {
                using (var cnn = new OdbcConnection
                {
                    ConnectionString = DbUtils.GetConnectionString(0)
                })
                {
                    cnn.Open();

                    var cmdWithCnn = new OdbcCommand
                    {
                        Connection = cnn
                    };

                    result = Check(ref cmdWithCnn, codice, type);

                    cnn.Close();
                }
            }
            else
            {
                string sqlCommand = "SELECT age_codice FROM admin.agenti1 WHERE age_codice = ?" + DbUtils.GetLockString(type);
                cmd.Parameters.Clear();
                cmd.CommandText = DbUtils.QueryAdapt(sqlCommand, 1, 0);
                var parCodice = cmd.Parameters.Add("@codice", OdbcType.Int);
                parCodice.Value = codice;
                var sqlReader = cmd.ExecuteReader();
                result = sqlReader.HasRows;
                sqlReader.Close();
            }

            return result;
        }

        /// <summary>
        /// Applies one change message to the agent table on the command's connection; failures are
        /// reported as RsaException.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref AgentiDb age, ref object obj, bool joined = false)
        {
            // Trim the strings
            DbUtils.Trim(ref age);

            // Optimistic concurrency check: the stored row is re-read with a write lock and its
            // age_last_update must equal the caller's value. For example, a caller holding an
            // older timestamp than the database gets the Modified error and nothing is written.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                var rowOld = new AgentiDb();

                // With age_codice 0 Search runs no query and returns true, so rowOld keeps its
                // constructor values for the comparison below.
                var exist = Search(ref cmd, age.age_codice, ref rowOld, false, true);

                if (!exist)
                {
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                }

                if (rowOld.age_last_update != age.age_last_update)
                {
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
                }
            }

            // Insert and update require a description and codes for an existing zone and area
            // chief; rewrite, bulk insert and delete skip these checks.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
            {
                if (string.IsNullOrWhiteSpace(age.age_desc))
                {
                    throw new RsaException(RsaException.CampoObbligatorioMsg + $" ({age.age_codice}) : desc", RsaException.CampoObbligatorioErr);
                }

                ZoneDb zoneDb = null;

                // A null target makes ZoneDb.Search an existence test only.
                if (!ZoneDb.Search(ref cmd, age.age_zon, ref zoneDb))

                {
                    throw new RsaException(RsaException.ZoneMsg + $" ({age.age_codice})", RsaException.ZoneErr);
                }

                CapiAreaDb capiAreaDb = null;

                if (!CapiAreaDb.Search(ref cmd, age.age_cpr, ref capiAreaDb))

                {
                    throw new RsaException(RsaException.CapoAreaMsg + $" ({age.age_codice})", RsaException.CapoAreaErr);
                }
            }

            //Make SQL string
            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    // Inserts and, on a duplicate key, raises the code by one and tries again
                    // until a free code is found. For example, if 5 and 6 are taken, a request for
                    // 5 is stored as 7 and age_codice becomes 7. Any other ODBC error is rethrown.
                    do
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref age, "admin.agenti1", null, ExcludeFields);
                            cmd.ExecuteNonQuery();
                            // Reads the stored row back so that values set by the database, such
                            // as age_last_update, reach the caller; the break then leaves the
                            // retry loop.
                            Reload(ref cmd, ref age, joined);
                            break;
                        }
                        catch (OdbcException ex)
                        {
                            if (DbUtils.IsDupKeyErr(ex))
                            {
                                age.age_codice++;
                                continue;
                            }

                            throw;
                        }

                    } while (true);

                    break;

                case DbMessage.DB_UPDATE:
                // Rewrite shares the update path; it differs only in skipping the insert/update
                // field checks above.
                case DbMessage.DB_REWRITE:
                    // SqlCommand is given the WHERE clause and the key parameter is added after
                    // it, since ODBC binds ? placeholders by position and the key placeholder
                    // comes after the SET values.
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref age, "admin.agenti1", "WHERE age_codice = ?", ExcludeFields);
                    {
                        var par = cmd.Parameters.Add("@numero", OdbcType.Int);
                        par.Value = age.age_codice;
                    }
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref age, joined);
                    break;

                case DbMessage.DB_BULK_INS:
                    // Bulk insert acts as an upsert: it inserts, and on a duplicate key it updates
                    // the existing row with the same code instead. Unlike DB_INSERT it never
                    // changes the code and does not reload age.
                    do
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref age, "admin.agenti1", null, ExcludeFields);
                            cmd.ExecuteNonQuery();
                            break;
                        }
                        catch (OdbcException ex)
                        {
                            if (DbUtils.IsDupKeyErr(ex))
                            {
                                try
                                {
                                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref age, "admin.agenti1", "WHERE age_codice = ?", ExcludeFields);
                                    {
                                        var par = cmd.Parameters.Add("@numero", OdbcType.Int);
                                        par.Value = age.age_codice;
                                    }
                                    cmd.ExecuteNonQuery();
                                    break;
                                }
                                catch (OdbcException ex1)
                                {
                                    // A duplicate-key error on the update as well is reported as a
                                    // Duplicate error for this code.
                                    if (DbUtils.IsDupKeyErr(ex1))
                                    {
                                        throw new RsaException(RsaException.DuplicateMsg + $" ({age.age_codice})", RsaException.DuplicateErr);
                                    }

                                    throw;
                                }
                            }
                            else
                            {
                                throw;
                            }
                        }

                    } while (true);

                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:

                    // Delete and clear first check the eleven tables below; any count above zero
                    // aborts with the Cancel error before any row is removed.
                    object numEle;
                                
                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.clienti1 WHERE cli_age = ?", 0, 0);
                    cmd.Parameters.Clear();
                    var parAge = cmd.Parameters.Add("@codice", OdbcType.Int);
                    parAge.Value = age.age_codice;

                    numEle = cmd.ExecuteScalar();

                    // Convert.ToInt64 accepts whatever numeric type the driver returns for
                    // COUNT(*).
                    if (Convert.ToInt64(numEle) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }

                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatture2 WHERE fat_age = ?", 0, 0);
                    cmd.Parameters.Clear();
                    parAge = cmd.Parameters.Add("@codice", OdbcType.Int);
                    parAge.Value = age.age_codice;

                    numEle = cmd.ExecuteScalar();

                    if (Convert.ToInt64(numEle) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }

                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.movimen2 WHERE mov_age = ?", 0, 0);
                    cmd.Parameters.Clear();
                    parAge = cmd.Parameters.Add("@codice", OdbcType.Int);
                    parAge.Value = age.age_codice;

                    numEle = cmd.ExecuteScalar();

                    if (Convert.ToInt64(numEle) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }

                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.provvig1 WHERE pro_age = ?", 0, 0);
                    cmd.Parameters.Clear();
                    parAge = cmd.Parameters.Add("@codice", OdbcType.Int);
                    parAge.Value = age.age_codice;

                    numEle = cmd.ExecuteScalar();

                    if (Convert.ToInt64(numEle) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }

                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.scadenze WHERE sca_age = ?", 0, 0);
                    cmd.Parameters.Clear();
                    parAge = cmd.Parameters.Add("@codice", OdbcType.Int);
                    parAge.Value = age.age_codice;

                    numEle = cmd.ExecuteScalar();

                    if (Convert.ToInt64(numEle) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }

                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.associaz WHERE asg_age = ?", 0, 0);
                    cmd.Parameters.Clear();
                    parAge = cmd.Parameters.Add("@codice", OdbcType.Int);
                    parAge.Value = age.age_codice;

                    numEle = cmd.ExecuteScalar();

                    if (Convert.ToInt64(numEle) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }

                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatpro WHERE fpr_age = ?", 0, 0);
                    cmd.Parameters.Clear();
                    parAge = cmd.Parameters.Add("@codice", OdbcType.Int);
                    parAge.Value = age.age_codice;

                    numEle = cmd.ExecuteScalar();

                    if (Convert.ToInt64(numEle) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }

                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.scapaghe WHERE dsp_age = ?", 0, 0);
                    cmd.Parameters.Clear();
                    parAge = cmd.Parameters.Add("@codice", OdbcType.Int);
                    parAge.Value = age.age_codice;

                    numEle = cmd.ExecuteScalar();

                    if (Convert.ToInt64(numEle) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }

                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.scontri1 WHERE sco_age = ?", 0, 0);
                    cmd.Parameters.Clear();
                    parAge = cmd.Parameters.Add("@codice", OdbcType.Int);
                    parAge.Value = age.age_codice;

                    numEle = cmd.ExecuteScalar();

                    if (Convert.ToInt64(numEle) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }

                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.fatricor WHERE fri_age = ?", 0, 0);
                    cmd.Parameters.Clear();
                    parAge = cmd.Parameters.Add("@codice", OdbcType.Int);
                    parAge.Value = age.age_codice;

                    numEle = cmd.ExecuteScalar();

                    if (Convert.ToInt64(numEle) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }

                    cmd.CommandText = DbUtils.QueryAdapt("SELECT COUNT(*) FROM admin.storico1 WHERE mov_age = ?", 0, 0);
                    cmd.Parameters.Clear();
                    parAge = cmd.Parameters.Add("@codice", OdbcType.Int);
                    parAge.Value = age.age_codice;

                    numEle = cmd.ExecuteScalar();

                    if (Convert.ToInt64(numEle) > 0)
                    {
                        throw new RsaException(RsaException.CancelMsg, RsaException.CancelErr);
                    }

                    // The dependency checks have all passed, so the agent's image, its totage rows
                    // and finally the agent row are deleted, in that order.
                    var imgCodice = $"_age{age.age_codice:D10}_";
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.artimag2 WHERE img_codice = ?", 0, 0);
                    cmd.Parameters.Clear();
                    var parImg = cmd.Parameters.Add("@codice", OdbcType.VarChar);
                    parImg.Value = imgCodice;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.totage WHERE toa_codice = ?", 0, 0);
                    cmd.Parameters.Clear();
                    var parToa = cmd.Parameters.Add("@codice", OdbcType.Int);
                    parToa.Value = age.age_codice;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.agenti1 WHERE age_codice = ?", 0, 0);
                    cmd.Parameters.Clear();
                    parAge = cmd.Parameters.Add("@codice", OdbcType.Int);
                    parAge.Value = age.age_codice;
                    cmd.ExecuteNonQuery();

                    break;
            }
        }

        /// <summary>
        /// Re-reads the agent by its current code, without a lock, into the same object; a row that
        /// is gone by then raises the Deleted error. Because Search resets age first, fields not
        /// read from the row return to their initial values.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref AgentiDb age, bool joined)
        {
            var exist = Search(ref cmd, age.age_codice, ref age, joined);

            if (!exist)
            {
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
            }
        }

    }
}
