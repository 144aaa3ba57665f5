/*
 * Maps one row of admin.spedizio to an object and reads and writes it over ODBC. Search loads a
 * row by spd_codice. When it gets no command it opens its own connection; otherwise it reuses the
 * caller's command and that command's connection. For anything but an insert, Write first re-reads
 * the stored row under lock to reject deleted or concurrently changed records. For inserts and
 * updates it then checks that the referenced document and operator exist. Finally it runs the
 * INSERT, UPDATE or DELETE on the same command, so Write needs a non-null command.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public class SpedizioDb
    {
        public Int16        spd_flag { get; set; }
        public int          spd_codice { get; set; }
        public DateTime?    spd_data { get; set; }
        public Int16        spd_tab_ope { get; set; }
        public int          spd_cod_ope { get; set; }
        public Int16        spd_doc_tipo { get; set; }
        public int          spd_doc_num { get; set; }
        public DateTime?    spd_doc_data { get; set; }
        public string       spd_ddt_num { get; set; }
        public DateTime?    spd_ddt_data { get; set; }
        public int          spd_ddt_colli { get; set; }
        public int          spd_ddt_mancanti { get; set; }
        public string       spd_note { get; set; }
        public string       spd_aspetto { get; set; }
        public string       spd_vettore { get; set; }
        public DateTime?    spd_created_at { get; set; }
        /// <summary>
        /// Acts as the optimistic-concurrency stamp: Write compares the caller's value with the one
        /// read back under lock and refuses the write when they differ.
        /// </summary>
        public DateTime?    spd_last_update { get; set; }
        public string       spd_user { get; set; }
        public string       spd_unused { get; set; }

        /// <summary>
        /// Runs the same DbUtils.Initialize reset that Search applies before reading, so a fresh
        /// record and a not-found search start from identical values.
        /// </summary>
        public SpedizioDb()
        {
            SpedizioDb spd = this;
            DbUtils.Initialize(ref spd);
        }

        public static string GetTableName()
        {
            return "admin.spedizio";
        }

        public static string GetTableDescription()
        {
            return "Categorie Merceologiche";
        }

        /// <summary>
        /// Returns true when a row with this code exists and fills spd if it is not null; with spd
        /// null it only tests existence. Code 0 returns true without querying and leaves spd reset
        /// to its initial values.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, int codice, ref SpedizioDb spd, bool writeLock = false)
        {
            if (spd != null)
                DbUtils.Initialize(ref spd);
            if (codice == 0)
                return true;

            // With no command, opens a connection, recurses once with a local command bound to it,
            // then closes it and returns the inner result.
            if (cmd == null)
            {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();

                    OdbcCommand cmdLoc = new OdbcCommand();
                    cmdLoc.Connection = conn;

                    bool ret = Search(ref cmdLoc, codice, ref spd, writeLock);

                    conn.Close();

                    return ret;
                }
            }
            else
            {
                bool result = false;
                string sql = "SELECT  * FROM admin.spedizio" +
                    " WHERE spd_codice = ?"
                    ;
                // Write passes writeLock true, so the row it checks is read with the lock clause
                // from DbUtils.GetSearchLockString before being changed.
                if (writeLock)
                    sql += DbUtils.GetSearchLockString();                
                cmd.CommandText = DbUtils.QueryAdapt(sql, 1, 0);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@codice", OdbcType.Int).Value = codice;

                OdbcDataReader dr = cmd.ExecuteReader();
                // Every matching row is read into spd, so a later row would overwrite an earlier
                // one; result turns true on the first row read.
                while (dr.Read())
                {
                    if (spd != null)
                        DbUtils.SqlRead(ref dr, ref spd);
                    result = true;
                }
                dr.Close();
                return result;
            }
        }

        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref SpedizioDb spd, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref spd);

            // Update, rewrite, delete and clear are refused if the row is gone or changed since it
            // was loaded. For example, the caller holds a 10:00 stamp and another user saved at
            // 10:05: the locked re-read returns 10:05, and ModifiedErr is thrown.
            if (msg != DbMessage.DB_INSERT)
            {
                SpedizioDb spdChk = new SpedizioDb();
                if (!Search(ref cmd, spd.spd_codice, ref spdChk, true)) // writeLock
                    throw new RsaException(RsaException.DeletedMsg,
                    RsaException.DeletedErr);
                if (spdChk.spd_last_update != spd.spd_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
            {
                // Documento
                FattureDb fdit = null;
                // The document is looked up in the year from DbUtils.GetImpoOptions, not in a year
                // held by this record.
                int ditAnno = DbUtils.GetImpoOptions().dit_anno;
                if (!FattureDb.Search(ref cmd, ditAnno,
                        spd.spd_doc_tipo, spd.spd_doc_num, ref fdit, false))
                    throw new RsaException(RsaException.DocumentoMsg,
                    RsaException.DocumentoErr);
                else
                {
                    // Operatore
                    TabelleDb tabOpe = null;
                    // The operator must exist in TabelleDb under table spd_tab_ope and code
                    // spd_cod_ope, or the write is rejected.
                    if (!TabelleDb.Search(ref cmd, spd.spd_tab_ope, spd.spd_cod_ope, ref tabOpe, false))
                        throw new RsaException(RsaException.OperatoreMsg,
                        RsaException.OperatoreErr);
                }

            }


            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    // On a duplicate key the code is incremented and the insert retried until it
                    // succeeds or a different error occurs. For example, with codes 5 and 6 taken,
                    // a record built with 5 is stored as 7 and spd keeps 7.
                    while (true)
                    {
                        try
                        {
                            cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref spd,
                                GetTableName());
                            cmd.ExecuteNonQuery();
                        }
                        catch (OdbcException e)
                        {
                            if (DbUtils.IsDupKeyErr(e))
                            {
                                // Violazione Chiave primaria
                                spd.spd_codice++;
                                continue;
                            }
                            throw;
                        }
                        break;
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref spd,
                        GetTableName(), "WHERE spd_codice = ?");
                    // ODBC parameters are positional, so this value, added after SqlCommand builds
                    // the statement, binds the trailing WHERE placeholder.
                    cmd.Parameters.Add("@numero", OdbcType.Int).Value = spd.spd_codice;
                    cmd.ExecuteNonQuery();
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    // Delete and clear remove the row by code after the concurrency check above;
                    // no dependent tables are checked here.
                    cmd.CommandText = "DELETE FROM " + GetTableName() +
                    " WHERE spd_codice = ?";
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@codice", OdbcType.Int).Value = spd.spd_codice;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }
    }
}
