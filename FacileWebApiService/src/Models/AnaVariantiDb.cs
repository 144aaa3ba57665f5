/*
 * Reads and writes rows of admin.anavar over ODBC, keyed by an article code plus two integer
 * codes. Search tells whether a key exists and can fill an instance. Write normalises an instance,
 * checks the stored row for concurrent change and checks referenced records, then runs the SQL.
 * Reload refreshes the instance through Search. All three can share one OdbcCommand, so the locked
 * read and the write that follows it run on the same connection.
 */
using FacileWebApiService.Extensions;
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{   
    public class AnaVariantiDb
    {
        public string ava_cod_art { get; set; }
        public int ava_cod_vat { get; set; }
        public int ava_cod_vte { get; set; }
        public string ava_user { get; set; }
        public DateTime? ava_created_at { get; set; }
        public DateTime? ava_last_update { get; set; }

        /// <summary>
        /// Copies this into a local because a class cannot pass this by ref; DbUtils.Initialize
        /// then works on the new instance.
        /// </summary>
        public AnaVariantiDb()
        {
            AnaVariantiDb item = this;
            DbUtils.Initialize(ref item);
        }

        public static string GetTableDescription()
        {
            return "Varianti Articolo";
        }

        /// <summary>
        /// Returns HasRows, taken before any row is read, so ava may be null to test existence
        /// only. A non-null ava is initialised first, so on no match the caller gets a freshly
        /// initialised object rather than old values. codArt is trimmed and must not be null.
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, string codArt, int codVat, int codVte, ref AnaVariantiDb ava, bool writeLock = false)
        {
            string s_CodArt = codArt.Trim();

            if (ava != null)
                DbUtils.Initialize(ref ava);

            // With no command, opens a connection from connection string 0 and repeats the search
            // on a local command, then closes it. The caller's cmd stays null, since the recursion
            // gets the local Cmd.
            if (cmd == null)
            {
                using (OdbcConnection Cnn = new OdbcConnection(DbUtils.GetConnectionString(0)))
                {
                    Cnn.Open();
                    OdbcCommand Cmd = new OdbcCommand() { Connection = Cnn };
                    bool tRet = Search(ref Cmd, s_CodArt, codVat, codVte, ref ava, writeLock);
                    Cnn.Close();
                    return tRet;
                }
            }
            else
            {
                string qry = "SELECT * FROM admin.anavar WHERE ava_cod_art = ? AND ava_cod_vat = ? AND ava_cod_vte = ?";
                if (writeLock)
                    qry += DbUtils.GetSearchLockString();
                cmd.CommandText = DbUtils.QueryAdapt(qry, 1L, 0L);
                // Cleared because ODBC placeholders are positional: the values are bound as
                // codart, codvat, codvte to match the three ? marks.
                cmd.Parameters.Clear();
                cmd.Parameters.Add("codart", OdbcType.VarChar).Value = s_CodArt;
                cmd.Parameters.Add("codvat", OdbcType.Int).Value = codVat;
                cmd.Parameters.Add("codvte", OdbcType.Int).Value = codVte;
                OdbcDataReader objReader = cmd.ExecuteReader();
                bool tRet = objReader.HasRows;
                // Every matching row is passed to SqlRead with the same ava.
                while (ava != null && objReader.Read())
                    DbUtils.SqlRead(ref objReader, ref ava);
                objReader.Close();
                return tRet;
            }
        }

        /// <summary>
        /// cmd must be non-null, because the insert, update and delete branches set its CommandText
        /// directly. Trim and ToUpper run first, so the checks and the WHERE clauses use the
        /// normalised key.
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref AnaVariantiDb ava, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref ava);
            DbUtils.ToUpper(ref ava);
            // For every message that touches an existing row, the row is re-read with writeLock
            // into a separate instance. A missing row raises the Deleted error. A differing
            // ava_last_update raises the Modified error, e.g. for a copy read before another save
            // changed the timestamp.
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                AnaVariantiDb vDb = new AnaVariantiDb();
                if (!Search(ref cmd, ava.ava_cod_art, ava.ava_cod_vat, ava.ava_cod_vte, ref vDb, true))	// writeLock
                    throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);

                if (vDb.ava_last_update != ava.ava_last_update)
                    throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }

            // Insert and update need a non-blank article code that ArtAnagDb.Search finds, and a
            // (ava_cod_vat, ava_cod_vte) pair that VariantiTerminiDb.Search finds. vtDb is passed
            // as null, so only existence is checked.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
            {   
                if (string.IsNullOrWhiteSpace(ava.ava_cod_art))
                    throw new RsaException(RsaException.ArtDuplicateMsg, RsaException.ArticoloErr);

                ArtAnagDb aDb = new ArtAnagDb();
                if (!ArtAnagDb.Search(ref cmd, ava.ava_cod_art, ref aDb))
                    throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                
                VariantiTerminiDb vtDb = null;
                if (!VariantiTerminiDb.Search(ref cmd, ava.ava_cod_vat, ava.ava_cod_vte, ref vtDb))
                    throw new RsaException(RsaException.VarTerminiMsg, RsaException.VarTerminiErr);
            }
            

            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    try
                    {
                        // Set on the instance before SqlCommand builds the INSERT from it.
                        ava.ava_created_at = DateTime.Now;

                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref ava, "admin.anavar");
                        cmd.ExecuteNonQuery();

                        Reload(ref cmd, ref ava);
                    }
                    catch (OdbcException oEx)
                    {
                        // A duplicate-key OdbcException becomes the Duplicate RsaException; any
                        // other is rethrown unchanged.
                        if (DbUtils.IsDupKeyErr(oEx))
                            throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
                        else
                            throw;
                    }
                    break;

                case DbMessage.DB_UPDATE:
                case DbMessage.DB_REWRITE:
                    {
                        // The key parameters are appended without clearing, after whatever
                        // SqlCommand put on cmd, in the order of the WHERE placeholders. The key
                        // is the WHERE target, so an update cannot change it.
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref ava, "admin.anavar", "WHERE ava_cod_art = ? AND ava_cod_vat = ? AND ava_cod_vte = ?");
                        cmd.Parameters.Add("codart", OdbcType.VarChar).Value = ava.ava_cod_art;
                        cmd.Parameters.Add("codvat", OdbcType.Int).Value = ava.ava_cod_vat;
                        cmd.Parameters.Add("codvte", OdbcType.Int).Value = ava.ava_cod_vte;
                        cmd.ExecuteNonQuery();

                        Reload(ref cmd, ref ava);
                    }
                    break;

                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    {
                        // No reload follows, since the row is gone.
                        cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.anavar WHERE ava_cod_art = ? AND ava_cod_vat = ? AND ava_cod_vte = ? ");
                        cmd.Parameters.Clear();
                        cmd.Parameters.Add("codart", OdbcType.VarChar).Value = ava.ava_cod_art;
                        cmd.Parameters.Add("codvat", OdbcType.Int).Value = ava.ava_cod_vat;
                        cmd.Parameters.Add("codvte", OdbcType.Int).Value = ava.ava_cod_vte;
                        cmd.ExecuteNonQuery();
                    }
                    break;
            }
        }

        /// <summary>
        /// Re-reads ava in place by its own key so it matches what the table now holds. Throws the
        /// Deleted error if the row is missing.
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref AnaVariantiDb ava)
        {
            if (!Search(ref cmd, ava.ava_cod_art, ava.ava_cod_vat, ava.ava_cod_vte, ref ava))
                throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }


    }
}
