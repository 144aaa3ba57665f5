/*
 * Reads rows of admin.pnotacor, the corrispettivi tied to a prima nota entry through cor_pno and
 * keyed by cor_codice, each holding an amount in cor_importo and a payment type. Search works like
 * the co-holder lookup: a null target only tests existence, and a null command gets a connection
 * of its own.
 */
using System;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
  public class PNotaCorrispettiviDb
  {
    public PNotaCorrispettiviDb()
    {
      PNotaCorrispettiviDb self = this;
      DbUtils.Initialize<PNotaCorrispettiviDb>( ref self );
    }
    public static string                    GetTableName() { return "admin.pnotacor"; }
    public static string                    GetTableDescription() { return "Corrispettivi"; }
    /// <summary>
    /// The target is named coi but receives a PNotaCorrispettiviDb. It is reset first, so after a
    /// miss it holds only defaults, and writeLock appends the DbUtils lock clause.
    /// </summary>
    public static bool                      Search( ref OdbcCommand cmd, int codice, ref PNotaCorrispettiviDb coi, bool writeLock = false )
    {
      if( coi != null ) DbUtils.Initialize<PNotaCorrispettiviDb>( ref coi );
      // Key 0 returns true without a query, as if an empty record had been found.
      if( codice == 0 ) return true;
      if( cmd == null )
      {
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
      string query = "SELECT * FROM admin.pnotacor WHERE cor_codice = ?";
      if( writeLock ) query += DbUtils.GetSearchLockString();
      cmd.CommandText = DbUtils.QueryAdapt( query );
      cmd.Parameters.Clear();
      cmd.Parameters.Add( "@codice", OdbcType.Int ).Value = codice;
      OdbcDataReader reader = cmd.ExecuteReader();
      // found comes from HasRows, so it is true even with a null target and no row read; each row
      // read overwrites the target.
      bool found = reader.HasRows;
      while( ( coi != null ) && reader.Read() ) DbUtils.SqlRead<PNotaCorrispettiviDb>( ref reader, ref coi );
      reader.Close();
      return found;
    }

    public short                    cor_flag                { get; set; }                   // Cancellazione  -  SUL DB SQL DEFAULT 0,
    public int                      cor_codice              { get; set; }                   // Numero documento - CHIAVE -  SUL DB SQL INT(11) NOT NULL ,
    public int                      cor_pno                 { get; set; }                   // CHIAVE ESTRANEA - Codice Tabella  -  SUL DB SQL INT(11) NOT NULL DEFAULT 0, 
    public int                      cor_sez                 { get; set; }                   // Sezione 1 = A / D  0-4
    public DateTime?                cor_data                { get; set; }                   // Data documento - SUL DB SQL DATE DEFAULT NULL,
    public string                   cor_codfis              { get; set; }
    public double                   cor_importo             { get; set; }
    public int                      cor_tipo_pag            { get; set; }
    public string                   cor_user                { get; set; }
    public DateTime?                cor_last_update         { get; set; }                   // Data e ora aggiornamento  -  SUL DB SQL DATETIME DEFAULT NULL,
    public int                      cor_noleggio_leasing    { get; set; }
    public string                   cor_unused              { get; set; }
  }
}
