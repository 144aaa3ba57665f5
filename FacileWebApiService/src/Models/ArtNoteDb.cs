/*
 * Looks up one row of admin.artnote by type, code and national code, and loads it into an
 * ArtNoteDb. When no command is given, Search opens its own connection and calls itself with a
 * fresh command. DbUtils initializes the fields and reads the row into the object.
 */
using System;
using System.Web.Http;
using System.Net.Http;
using System.Data.Odbc;
using FacileWebApiService.Helpers;
using FacileWebApiService.Extensions;
using Serilog;

namespace FacileWebApiService.Models
{
    public class ArtNoteDb
    {
        public string txa_codice            { get; set; }
        public DateTime? txa_last_update    { get; set; }
        public short txa_tipo               { get; set; }
        public int txa_formato              { get; set; }
        public string txa_user              { get; set; }
        public string txa_codnaz            { get; set; }
        public int txa_bytes_size           { get; set; }
        public string txa_rtf               { get; set; }

        /// <summary>
        /// Passes itself to DbUtils.Initialize so every field starts from the values that helper
        /// sets.
        /// </summary>
        public ArtNoteDb() 
        {
            var self = this;
            DbUtils.Initialize(ref self);
        }

        public static string GetTableDescription() {
            return("Note Articoli");
        }

        public static bool Search(ref OdbcCommand cmd, short tipo, string codice, string codnaz, ref ArtNoteDb txa, bool writeLock = false) 
        {
            // Resets txa before the query, so on a miss it holds initialized values rather than a
            // previous row.
            if (txa != null) {
                DbUtils.Initialize(ref txa);
            }

            if (cmd == null) {
                using (OdbcConnection conn = new OdbcConnection(DbUtils.GetConnectionString())) {
                    conn.Open();
                    OdbcCommand xcmd = new OdbcCommand();
                    xcmd.Connection = conn;
                    var rtn = Search(ref xcmd, tipo, codice, codnaz, ref txa, writeLock);
                    conn.Close();
                    return(rtn);
                }
            }

            // codice and codnaz must be non-null, since Trim is called on both.
            codice = codice.Trim();
            codnaz = codnaz.Trim();
            // When DbUtils.IsItalian accepts codnaz, the query matches rows whose txa_codnaz is
            // empty.
            if(DbUtils.IsItalian(codnaz)) 
            {
                codnaz = "";
            }
            var stmt = "SELECT * FROM admin.artnote WHERE txa_tipo = ? AND txa_codice = " + 
                codice.SqlQuote() + " AND txa_codnaz = " + 
                codnaz.SqlQuote();

            if (writeLock) {
                stmt += DbUtils.GetSearchLockString();
            }

            cmd.CommandText = DbUtils.QueryAdapt(stmt);
            cmd.Parameters.Clear();
            cmd.Parameters.Add("@tipo", OdbcType.SmallInt).Value = tipo;

            var reader = cmd.ExecuteReader();
            // HasRows is read before the loop, so the result reports a match even when txa is
            // null. If several rows match, the last one read stays in txa.
            bool hasRows = reader.HasRows;
            while (txa != null && reader.Read()) {
                DbUtils.SqlRead(ref reader, ref txa);
            }
            reader.Close();

            return(hasRows);
        }
    }
}
