/*
 * Holds the settings for an invoice conversion run: the first and last invoice numbers, optional
 * start, stop and reference dates, six-slot integer arrays mas, con and sot with matching
 * descriptions in des, a registro string and a relazioni flag.
 */
using System;
using System.Web;

namespace FacileWebApiService.Models
{
  public class ContFat
  {
    public ContFat()
    {
      this.n_start = 0;
      this.n_stop = 0;
      this.d_start = null;
      this.d_stop = null;
      this.data = null;
      // The four arrays start with six slots each, numbers zeroed and descriptions empty, so any
      // index 0-5 can be read without a null check; relazioni is left at its default of false.
      this.mas      = new int[ 6 ];
      this.con      = new int[ 6 ];
      this.sot      = new int[ 6 ];
      this.registro = "";
      this.des      = new string[ 6 ] { "", "", "", "", "", "" };
    }
      
    public int          n_start         { get; set; }                   // Prima fattura da convertire
    public int          n_stop          { get; set; }                   // Ultima fattura da convertire
    public DateTime?    d_start         { get; set; }
    public DateTime?    d_stop          { get; set; }
    public DateTime?    data            { get; set; }
    public int[]        mas             { get; set; }
    public int[]        con             { get; set; }
    public int[]        sot             { get; set; }
    public string       registro        { get; set; }
    public string[]     des             { get; set; }
    public bool         relazioni       { get; set; }
  }
}
