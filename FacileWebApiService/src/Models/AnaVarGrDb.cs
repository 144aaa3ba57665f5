/*
 * Maps rows of admin.anavargr, each linking an article with variants (avg_cod_art_conf) to a
 * simple article (avg_cod_art_semp), and reads and writes them over ODBC. Search loads the row
 * matching both codes into an instance. Write normalizes the record and, for update, delete, clear
 * and rewrite, re-reads the row under a lock to compare avg_last_update. For insert and update it
 * also validates both articles, runs the SQL, and calls Reload so the caller holds the stored row.
 * Callers pass one OdbcCommand by ref, so every step runs on that command's connection.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;

namespace FacileWebApiService.Models
{
    /// <summary>
    /// Gruppo Varianti articolo
    /// </summary>
    public class AnaVarGrDb
    {
        /// <summary>
        /// Together with avg_cod_art_semp this forms the key that every WHERE clause here filters
        /// on.
        /// </summary>
        public string avg_cod_art_conf { get; set; }
        public string avg_cod_art_semp { get; set; }
        public string avg_user { get; set; }
        public DateTime? avg_created_at { get; set; }
        /// <summary>
        /// Write compares this against the stored value. Any difference means the row changed after
        /// the caller read it.
        /// </summary>
        public DateTime? avg_last_update { get; set; }



        /// <summary>
        /// init instance
        /// </summary>
        public AnaVarGrDb()
        {
            // A local copy of the reference is used because this cannot be passed by ref.
            var avg = this;
            DbUtils.Initialize(ref avg);
        }

        /// <summary>
        /// Descrizione tabella per i messaggi
        /// </summary>
        public static string GetTableDescription()
        {
            return "Gruppo Varianti Articolo";
        }

        /// <summary>
        /// Ricerca chiave generale o secondaria con eventuale blocco scrittura
        /// </summary>
        public static bool Search(ref OdbcCommand cmd, string codArtConf, string codArtSemp, ref AnaVarGrDb avg, bool writeLock = false)
        {
            if (avg != null) DbUtils.Initialize(ref avg);
            // Without a command, a connection is opened for this call only and the search recurses
            // with a command bound to it. The using block disposes the connection on return.
            if (cmd == null)
            {
                using (var conn = new OdbcConnection(DbUtils.GetConnectionString()))
                {
                    conn.Open();
                    var c = new OdbcCommand { Connection = conn };
                    var ret = Search(ref c, codArtConf, codArtSemp, ref avg, writeLock);
                    conn.Close();
                    return ret;
                }
            }
            else
            {
                var sql = "SELECT * FROM admin.anavargr WHERE avg_cod_art_conf = ? AND avg_cod_art_semp = ?";
                // Write sets writeLock so the checked row stays locked until its own statement
                // runs.
                if (writeLock) sql += DbUtils.GetSearchLockString();
                cmd.CommandText = DbUtils.QueryAdapt(sql, 1);
                cmd.Parameters.Clear();
                cmd.Parameters.Add("@cod_conf", OdbcType.Char).Value = codArtConf;
                cmd.Parameters.Add("@cod_semp", OdbcType.Char).Value = codArtSemp;
                var rdr = cmd.ExecuteReader();
                // HasRows is captured before reading, so a null avg still gets a true or false
                // existence answer.
                var hRows = rdr.HasRows;
                while (avg != null && rdr.Read()) DbUtils.SqlRead(ref rdr, ref avg);
                rdr.Close();
                return hRows;
            }
        }

        /// <summary>
        /// Scrittura
        /// </summary>
        public static void Write(ref OdbcCommand cmd, DbMessage msg, ref AnaVarGrDb avg, ref object obj, bool joined = false)
        {
            DbUtils.Trim(ref avg);
            DbUtils.ToUpper(ref avg);
            if (msg == DbMessage.DB_UPDATE || msg == DbMessage.DB_DELETE || msg == DbMessage.DB_CLEAR || msg == DbMessage.DB_REWRITE)
            {
                var chk = new AnaVarGrDb();
                // A missing row means another user deleted it, so the write stops.
                if (!Search(ref cmd, avg.avg_cod_art_conf, avg.avg_cod_art_semp, ref chk, true)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
                // A caller holding an older timestamp than the stored one gets the modified error
                // instead of overwriting newer data.
                if (chk.avg_last_update != avg.avg_last_update) throw new RsaException(RsaException.ModifiedMsg, RsaException.ModifiedErr);
            }
            // Field and product checks run for DB_INSERT and DB_UPDATE only; rewrites, deletes and
            // clears skip them.
            if (msg == DbMessage.DB_INSERT || msg == DbMessage.DB_UPDATE)
            {
                if (string.IsNullOrWhiteSpace(avg.avg_cod_art_conf)) throw new RsaException(RsaException.CampoObbligatorioMsg + " : Codice articolo con varianti", RsaException.CampoObbligatorioErr);
                if (string.IsNullOrWhiteSpace(avg.avg_cod_art_semp)) throw new RsaException(RsaException.CampoObbligatorioMsg + " : Codice articolo semplice", RsaException.CampoObbligatorioErr);
                var ana = new ArtAnagDb();
                if (!ArtAnagDb.Search(ref cmd, avg.avg_cod_art_conf, ref ana)) throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                // The configured article must have ana_tipo_web 3 and the simple one 0. The same
                // ana instance is reused for the second lookup.
                if (ana.ana_tipo_web != 3) throw new RsaException(RsaException.ArticoloVariantiMsg, RsaException.ArticoloVariantiErr);
                if (!ArtAnagDb.Search(ref cmd, avg.avg_cod_art_semp, ref ana)) throw new RsaException(RsaException.ArticoloMsg, RsaException.ArticoloErr);
                if (ana.ana_tipo_web != 0) throw new RsaException(RsaException.ArticoloStandardMsg, RsaException.ArticoloStandardErr);

            }
            switch (msg)
            {
                case DbMessage.DB_INSERT:
                    try
                    {
                        // Only inserts set the creation time. Updates send whatever value avg
                        // already carries.
                        avg.avg_created_at = DateTime.Now;
                        cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_INSERT, ref avg, "admin.anavargr");
                        cmd.ExecuteNonQuery();
                        // Reloading replaces avg with the row as stored.
                        Reload(ref cmd, ref avg);
                    }
                    catch (OdbcException err)
                    {
                        // A duplicate of the code pair becomes a domain error. Any other ODBC
                        // error is rethrown unchanged.
                        if (DbUtils.IsDupKeyErr(err)) throw new RsaException(RsaException.DuplicateMsg, RsaException.DuplicateErr);
                        throw;
                    }
                    break;
                case DbMessage.DB_UPDATE:
                // A rewrite uses the update statement but skips the field and article checks
                // above.
                case DbMessage.DB_REWRITE:
                    cmd.CommandText = DbUtils.SqlCommand(ref cmd, DbMessage.DB_UPDATE, ref avg, "admin.anavargr", "WHERE avg_cod_art_conf = ? AND avg_cod_art_semp = ?");
                    // The key values are appended after the parameters SqlCommand adds. This
                    // matches the two positional placeholders at the end of the WHERE clause.
                    cmd.Parameters.Add("@cod_conf", OdbcType.Char).Value = avg.avg_cod_art_conf;
                    cmd.Parameters.Add("@cod_semp", OdbcType.Char).Value = avg.avg_cod_art_semp;
                    cmd.ExecuteNonQuery();
                    Reload(ref cmd, ref avg);
                    break;
                case DbMessage.DB_DELETE:
                case DbMessage.DB_CLEAR:
                    cmd.CommandText = DbUtils.QueryAdapt("DELETE FROM admin.anavargr WHERE  avg_cod_art_conf = ? AND avg_cod_art_semp = ?");
                    // Clearing drops parameters left by the locking search before the key values
                    // are bound.
                    cmd.Parameters.Clear();
                    cmd.Parameters.Add("@cod_conf", OdbcType.Char).Value = avg.avg_cod_art_conf;
                    cmd.Parameters.Add("@cod_semp", OdbcType.Char).Value = avg.avg_cod_art_semp;
                    cmd.ExecuteNonQuery();
                    break;
            }
        }

        /// <summary>
        /// Rilettura record
        /// </summary>
        public static void Reload(ref OdbcCommand cmd, ref AnaVarGrDb avg)
        {
            // Reads into avg itself using its own codes, and throws if the row has disappeared.
            if (!Search(ref cmd, avg.avg_cod_art_conf, avg.avg_cod_art_semp, ref avg)) throw new RsaException(RsaException.DeletedMsg, RsaException.DeletedErr);
        }

    }
}
