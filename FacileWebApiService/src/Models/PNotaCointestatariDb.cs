/*
 * Reads rows of admin.pnotacoi, the co-holders of a prima nota entry, keyed by coi_codice and
 * linked to the entry through coi_pno. Search either fills an instance or, with a null target,
 * only tests existence, and opens a connection of its own when given a null command.
 */
using System;
using System.Data.Odbc;
using System.Web;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
  public class PNotaCointestatariDb
  {
    public PNotaCointestatariDb()
    {
      PNotaCointestatariDb self = this;
      DbUtils.Initialize<PNotaCointestatariDb>( ref self );
    }
    public static string                    GetTableName() { return "admin.pnotacoi"; }
    public static string                    GetTableDescription() { return "Cointestatari Prima Nota"; }
    /// <summary>
    /// Returns whether a row with key codice exists and copies it into coi when coi is not null.
    /// coi is reset first, so after a miss it holds only defaults. writeLock appends the DbUtils
    /// lock clause to the select.
    /// </summary>
    public static bool                      Search( ref OdbcCommand cmd, int codice, ref PNotaCointestatariDb coi, bool writeLock = false )
    {
      if( coi != null ) DbUtils.Initialize<PNotaCointestatariDb>( ref coi );
      // Key 0 returns true without a query, as if an empty record had been found.
      if( codice == 0 ) return true;
      if( cmd == null )
      {
        // With no command, a connection is opened just for this lookup and disposed when the using
        // block ends.
        string cString = DbUtils.GetConnectionString( 0 );
        using( OdbcConnection conn = new OdbcConnection( cString ) )
        {
          conn.Open();
          OdbcCommand command = new OdbcCommand();
          command.Connection = conn;
          bool result = Search( ref command, codice, ref coi, writeLock );
          conn.Close();
          return result;
        }
      }
      string query = "SELECT * FROM admin.pnotacoi WHERE coi_codice = ?";
      if( writeLock ) query += DbUtils.GetSearchLockString();
      cmd.CommandText = DbUtils.QueryAdapt( query );
      cmd.Parameters.Clear();
      cmd.Parameters.Add( "@codice", OdbcType.Int ).Value = codice;
      OdbcDataReader reader = cmd.ExecuteReader();
      // found comes from HasRows, so it holds even when coi is null and no row is read; each row
      // read overwrites coi.
      bool found = reader.HasRows;
      while( ( coi != null ) && reader.Read() ) DbUtils.SqlRead<PNotaCointestatariDb>( ref reader, ref coi );
      reader.Close();
      return found;
    }
    
    public short                    coi_flag                { get; set; }                   // Cancellazione  -  SUL DB SQL DEFAULT 0,
    public int                      coi_codice              { get; set; }                   // Numero documento - CHIAVE -  SUL DB SQL INT(11) NOT NULL ,
    public int                      coi_pno                 { get; set; }                   // CHIAVE ESTRANEA - Codice Tabella  -  SUL DB SQL INT(11) NOT NULL DEFAULT 0, 
    public int                      coi_sez                 { get; set; }                   // Sezione 1 = A / D  0-4
    public DateTime?                coi_data                { get; set; }                   // Data documento - SUL DB SQL DATE DEFAULT NULL,
    public string                   coi_codfis              { get; set; }
    public string                   coi_piva                { get; set; }
    public string                   coi_desc1               { get; set; }
    public string                   coi_desc2               { get; set; }
    public string                   coi_pers                { get; set; }
    public string                   coi_user                { get; set; }
    public DateTime?                coi_last_update         { get; set; }                   // Data e ora aggiornamento  -  SUL DB SQL DATETIME DEFAULT NULL,
    public string                   coi_unused              { get; set; }
  }
}
