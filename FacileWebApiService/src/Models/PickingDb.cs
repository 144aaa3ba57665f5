/*
 * Reads and writes rows of admin.picking, keyed by pic_codice and grouped under pic_pal_cod with
 * its description. Search loads a row or only tests existence, and opens its own connection when
 * given none. Write checks a locked reread before changing or deleting a single row, and validates
 * required fields and the operator before an insert or update. It then inserts with a retry on a
 * duplicate key, updates, deletes one row, or deletes every row that shares pic_pal_cod.
 */
using FacileWebApiService.Helpers;
using System;
using System.Data.Odbc;


namespace FacileWebApiService.Models
{
  public class PickingDb
  {
    public PickingDb()
    {
      PickingDb self = this;
      DbUtils.Initialize<PickingDb>( ref self );
    }
    /// <summary>
    /// found is set only while rows are read, and pic is filled only when it is not null; key 0
    /// returns true without a query.
    /// </summary>
    public static bool Search( ref OdbcCommand cmd, int codice, ref PickingDb pic, bool writeLock = false )
    {
      if( pic != null ) DbUtils.Initialize<PickingDb>( ref pic );
      if( codice == 0 ) return true;
      if( cmd == null )
      {
        string cString = DbUtils.GetConnectionString( 0 );
        using( OdbcConnection conn = new OdbcConnection( cString ) )
        {
          conn.Open();
          OdbcCommand command = new OdbcCommand();
          command.Connection = conn;
          bool result = Search( ref command, codice, ref pic, writeLock );
          conn.Close();
          return result;
        }
      }
      bool found = false;
      string query = "SELECT * FROM admin.picking WHERE pic_codice = ?";
      if( writeLock ) query += DbUtils.GetSearchLockString();
      cmd.CommandText = DbUtils.QueryAdapt( query );
      cmd.Parameters.Clear();
      cmd.Parameters.Add( "@codice", OdbcType.Int ).Value = codice;
      OdbcDataReader reader = cmd.ExecuteReader();
      while( reader.Read() )
      {
        if( pic != null ) DbUtils.SqlRead<PickingDb>( ref reader, ref pic );
        found = true;
      }
      reader.Close();
      return found;
    }
    /// <summary>
    /// Nothing is reloaded after the statement, so pic keeps the values the caller set, including a
    /// pic_codice that the insert retries may have advanced.
    /// </summary>
    public static void Write( ref OdbcCommand cmd, DbMessage msg, ref PickingDb pic, ref object obj, bool joined = false  )
    {
      DbUtils.Trim<PickingDb>( ref pic );
      // DB_DELETE_ALL skips this check, so it removes the group whatever timestamp pic carries.
      if( ( msg == DbMessage.DB_UPDATE ) || ( msg == DbMessage.DB_DELETE ) ||
          ( msg == DbMessage.DB_CLEAR ) || ( msg == DbMessage.DB_REWRITE ) )
      {
        PickingDb original = new PickingDb();
        if( !Search( ref cmd, pic.pic_codice, ref original, true ) )
          throw new RsaException( RsaException.DeletedMsg, RsaException.DeletedErr );
        if( original.pic_last_update != pic.pic_last_update )
          throw new RsaException( RsaException.ModifiedMsg, RsaException.ModifiedErr );
      }
      if( ( msg == DbMessage.DB_INSERT ) || ( msg == DbMessage.DB_UPDATE ) )
      {
        // Required fields are a nonzero pic_pal_cod and a non-blank pic_pal_desc; the message
        // names the one that is missing.
        if( pic.pic_pal_cod == 0 ) throw new RsaException( RsaException.CampoObbligatorioMsg + " : pal_cod", RsaException.CampoObbligatorioErr );
        if( string.IsNullOrWhiteSpace( pic.pic_pal_desc ) ) throw new RsaException( RsaException.CampoObbligatorioMsg + " : pal_desc", RsaException.CampoObbligatorioErr );
        TabelleDb tab = null;
        // The operator, given by table pic_tab_ope and code pic_cod_ope, must exist in TabelleDb.
        if( !TabelleDb.Search( ref cmd, pic.pic_tab_ope, pic.pic_cod_ope, ref tab ) ) throw new RsaException( RsaException.OperatoreMsg, RsaException.OperatoreErr );
      }
      switch( msg )
      {
        // pic_codice is not computed here, so the caller supplies the starting key. Each
        // duplicate-key failure bumps it by one and retries: for example, a start of 10 with 10
        // and 11 already taken inserts 12.
        case DbMessage.DB_INSERT:
          do
          {
            try
            {
              cmd.CommandText = DbUtils.SqlCommand<PickingDb>( ref cmd, DbMessage.DB_INSERT, ref pic, "admin.picking" );
              cmd.ExecuteNonQuery();
              break;
            }
            catch( OdbcException ex )
            {
              if( DbUtils.IsDupKeyErr( ex ) ) pic.pic_codice++;
              else throw;
            }
          } while( true );
          break;
        case DbMessage.DB_UPDATE:
        case DbMessage.DB_REWRITE:
          // Parameters are cleared before SqlCommand builds the statement, and the key is added
          // last for the final ? in the WHERE clause. Its name differs from the delete branch, but
          // ODBC binds ? markers by position.
          cmd.Parameters.Clear();
          cmd.CommandText = DbUtils.SqlCommand<PickingDb>( ref cmd, DbMessage.DB_UPDATE, ref pic, "admin.picking", "WHERE pic_codice = ?" );
          cmd.Parameters.Add( "@numero", OdbcType.Int ).Value = pic.pic_codice;
          cmd.ExecuteNonQuery();
          break;
        case DbMessage.DB_DELETE:
        case DbMessage.DB_CLEAR:
          cmd.Parameters.Clear();
          cmd.CommandText = DbUtils.QueryAdapt( "DELETE FROM admin.picking WHERE pic_codice = ?" );
          cmd.Parameters.Add( "@codice", OdbcType.Int ).Value = pic.pic_codice;
          cmd.ExecuteNonQuery();
          break;
        // Deletes every picking row with the same pic_pal_cod as pic, using no other field of pic.
        case DbMessage.DB_DELETE_ALL:
          cmd.Parameters.Clear();
          cmd.CommandText = DbUtils.QueryAdapt( "DELETE FROM admin.picking WHERE pic_pal_cod = ?" );
          cmd.Parameters.Add( "@codice", OdbcType.Int ).Value = pic.pic_pal_cod;
          cmd.ExecuteNonQuery();
          break;
      }
    }

    public short                    pic_flag                { get; set; }
    public int                      pic_codice              { get; set; }
    public int                      pic_pal_cod             { get; set; }
    public string                   pic_pal_desc            { get; set; }
    public string                   pic_barcode             { get; set; }
    public string                   pic_user                { get; set; }
    public DateTime?                pic_created_at          { get; set; }
    public DateTime?                pic_last_update         { get; set; }
    public short                    pic_tab_ope             { get; set; }
    public int                      pic_cod_ope             { get; set; }
    public double                   pic_quantita            { get; set; }
    public int                      pic_idxtag              { get; set; }
    public int                      pic_codcol              { get; set; }
    public bool                     pic_verify              { get; set; }
    public string                   pic_unused              { get; set; }
  }
}
