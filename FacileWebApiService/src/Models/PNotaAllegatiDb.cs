/*
 * Maps rows of admin.pnotaall, files attached to a prima nota entry, keyed by pat_codice and
 * linked to the entry through pat_pno, with the file bytes in pat_data. Blank proposes the next
 * key, Search loads a row with or without the bytes, and Write validates and then inserts, updates
 * or deletes. Blank and Search accept a null command and then open a connection of their own.
 * Write compares pat_last_update against a locked reread, so a record must be loaded before it is
 * changed or deleted.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Web;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
    public class PNotaAllegatiDb
    {
        public PNotaAllegatiDb()
        {
            PNotaAllegatiDb self = this;
            DbUtils.Initialize<PNotaAllegatiDb>( ref self );
        }
        
        /// <summary>
        /// Columns left out of a partial read and, when no new bytes are given, out of an update,
        /// so the stored file is neither loaded nor overwritten.
        /// </summary>
        private static readonly List<string>    ExcludeFields   = new List<string>()
        {
            "pat_data"              ,       // Immagini
        };
        public static List<string>                  GetExcludeFields() { return ExcludeFields; }
        
        /// <summary>
        /// Column list for partial reads: every property of this class except pat_data.
        /// </summary>
        public static readonly string               PartialFields   =  "pat_codice, pat_pno, pat_desc, pat_fname, pat_user, pat_bytes_size, pat_created_at, pat_last_update";
        
        public static string                        GetTableName() { return "admin.pnotaall"; }
        
        /// <summary>
        /// Resets pat and proposes a new key. With a null cmd it runs on a connection of its own
        /// that is disposed on return, and the caller's cmd stays null.
        /// </summary>
        public static void                          Blank( ref OdbcCommand cmd, ref PNotaAllegatiDb pat )
        {
          DbUtils.Initialize<PNotaAllegatiDb>( ref pat );
          if( cmd == null )
          {
            string cString = DbUtils.GetConnectionString( 0 );
            using( OdbcConnection conn = new OdbcConnection( cString ) )
            {
              conn.Open();
              OdbcCommand command = new OdbcCommand();
              command.Connection = conn;
              Blank( ref command, ref pat );
            }
            return;
          }
          // Starts at 1 and adds the single MAX value, e.g. a highest key of 41 gives 42, and an
          // empty table, through COALESCE, gives 1.
          pat.pat_codice = 1;
          cmd.CommandText = DbUtils.QueryAdapt( "SELECT COALESCE(MAX(pat_codice),0) AS codice FROM admin.pnotaall" );
          OdbcDataReader reader = cmd.ExecuteReader();
          while( reader.Read() ) pat.pat_codice += reader.GetInt32( reader.GetOrdinal( "codice" ) );
          reader.Close();
        }
        
        /// <summary>
        /// Loads the row with key codice into pat and returns whether it exists. A null pat makes
        /// this an existence check only, partial skips pat_data, and writeLock appends the lock
        /// clause from DbUtils, as Write does before changing a row.
        /// </summary>
        public static bool                          Search( ref OdbcCommand cmd, int codice, ref PNotaAllegatiDb pat, bool partial = true, bool writeLock = false )
        {
          if( pat != null ) DbUtils.Initialize<PNotaAllegatiDb>( ref pat );
          // Key 0 counts as found without any query, leaving pat at its initialized defaults.
          if( codice == 0 ) return true;
          if( cmd == null )
          {
            string cString = DbUtils.GetConnectionString( 0 );
            using( OdbcConnection conn = new OdbcConnection( cString ) )
            {
              conn.Open();
              OdbcCommand command = new OdbcCommand();
              command.Connection = conn;
              bool result = Search( ref command, codice, ref pat, partial, writeLock );
              conn.Close();
              return result;
            }
          }
          string query;
          if( partial ) query = "SELECT " + PartialFields + " FROM admin.pnotaall WHERE pat_codice = ?";
          else          query = "SELECT * FROM admin.pnotaall WHERE pat_codice = ?";
          if( writeLock ) query += DbUtils.GetSearchLockString();
          cmd.CommandText = DbUtils.QueryAdapt( query );
          cmd.Parameters.Clear();
          cmd.Parameters.Add( "@codice", OdbcType.Int ).Value = codice;
          OdbcDataReader reader = cmd.ExecuteReader();
          // found comes from HasRows, so it is true even when pat is null and nothing is read;
          // each row read overwrites pat.
          bool found = reader.HasRows;
          while( ( pat != null ) && reader.Read() )
          {
            DbUtils.SqlRead<PNotaAllegatiDb>( ref reader, ref pat, partial ? ExcludeFields : null );
            found = true;
          }
          reader.Close();
          return found;
        }
        
        /// <summary>
        /// Applies msg to pat: DB_INSERT, DB_UPDATE and DB_REWRITE write the row and then reload
        /// it, while DB_DELETE and DB_CLEAR remove it. cmd is used directly for the statements, so
        /// it must already be on an open connection.
        /// </summary>
        public static void Write( ref OdbcCommand cmd, DbMessage msg, ref PNotaAllegatiDb pat, ref object obj, bool partial = true )
        {
          DbUtils.Trim<PNotaAllegatiDb>( ref pat );
          
          // The stored row is reread under lock and must still exist and carry the same
          // pat_last_update as pat; otherwise it was deleted or changed since pat was loaded, and
          // the matching error is thrown.
          if( ( msg == DbMessage.DB_UPDATE ) || ( msg == DbMessage.DB_DELETE ) || ( msg == DbMessage.DB_CLEAR ) || ( msg == DbMessage.DB_REWRITE ) )
          {
            PNotaAllegatiDb original = new PNotaAllegatiDb();
            if( !Search( ref cmd, pat.pat_codice, ref original, true, true ) ) throw new RsaException( RsaException.DeletedMsg, RsaException.DeletedErr );
            if( original.pat_last_update != pat.pat_last_update ) throw new RsaException( RsaException.ModifiedMsg, RsaException.ModifiedErr );
          }
          // An attachment must point to an existing prima nota entry; the null target makes that
          // search an existence test only.
          if( ( msg == DbMessage.DB_INSERT ) || ( msg == DbMessage.DB_UPDATE ) )
          {
            PNotaDb pno = null;
            if( !PNotaDb.Search( ref cmd, pat.pat_pno, ref pno, false ) ) throw new RsaException( RsaException.PNotaMsg, RsaException.PNotaErr );
          }
          // pat_bytes_size follows the new bytes only when some are given; with an empty pat_data,
          // the size already held in pat is written as it stands.
          if( pat.pat_data.Length > 0  ) pat.pat_bytes_size = pat.pat_data.Length;
          switch( msg )
          {
            case DbMessage.DB_INSERT:
              // On a duplicate key the insert is retried with the next key. For example, if Blank
              // gave 42 but another insert took it first, the row goes in as 43. Any other ODBC
              // error is rethrown.
              do
              {
                try
                {
                  cmd.CommandText = DbUtils.SqlCommand<PNotaAllegatiDb>( ref cmd, DbMessage.DB_INSERT, ref pat, "admin.pnotaall" );
                  cmd.ExecuteNonQuery();
                  // Reading the row back leaves pat holding what was stored, with partial deciding
                  // whether pat_data is loaded again.
                  Reload( ref cmd, ref pat, partial );
                  break;
                }
                catch( OdbcException ex )
                {
                  if( DbUtils.IsDupKeyErr( ex ) ) pat.pat_codice++; // 23000 = errore duplicated key
                  else throw;
                }
              } while( true );
              break;
            case DbMessage.DB_UPDATE:
            case DbMessage.DB_REWRITE:
              // Without new bytes, ExcludeFields keeps pat_data out of the update, so editing only
              // the description leaves the stored file in place.
              cmd.CommandText = DbUtils.SqlCommand<PNotaAllegatiDb>( ref cmd, DbMessage.DB_UPDATE, ref pat, "admin.pnotaall", "WHERE pat_codice = ?",
                                                                     pat.pat_data.Length > 0 ? null : ExcludeFields );
              // The key is added last to fill the final ? in the WHERE clause; ODBC binds ?
              // markers by position, not by name.
              cmd.Parameters.Add( "@codice", OdbcType.Int ).Value = pat.pat_codice;
              cmd.ExecuteNonQuery();
              Reload( ref cmd, ref pat, partial );
              break;
            case DbMessage.DB_DELETE:
            case DbMessage.DB_CLEAR:
              cmd.CommandText = DbUtils.QueryAdapt( "DELETE FROM admin.pnotaall WHERE pat_codice = ?" );
              cmd.Parameters.Clear();
              cmd.Parameters.Add( "@codice", OdbcType.Int ).Value = pat.pat_codice;
              cmd.ExecuteNonQuery();
              break;
          }
        }
        /// <summary>
        /// Rereads pat by its key on the same command and throws the deleted error if the row is
        /// gone.
        /// </summary>
        public static void Reload( ref OdbcCommand cmd, ref PNotaAllegatiDb pat, bool partial )
        {
          if( !Search( ref cmd, pat.pat_codice, ref pat, partial ) ) throw new RsaException( RsaException.DeletedMsg, RsaException.DeletedErr );
        }
        
        public int                      pat_codice              { get; set; }                   // Chiave univoca
        public int                      pat_pno                 { get; set; }                   // PNotaDb.pno_codice
      public string                   pat_desc                { get; set; }
        public string                   pat_fname               { get; set; }
        public string                   pat_user                { get; set; }
        public int                      pat_bytes_size          { get; set; }
        public DateTime?                pat_created_at          { get; set; }                   // Data di inserimento  -  SUL DB SQL DATETIME DEFAULT NULL,
        public DateTime?                pat_last_update         { get; set; }                   // Data e ora aggiornamento
        public Byte[]                   pat_data                { get; set; }                   // Immagine
    }
}
