/*
 * Plain data holders for a payment schedule: GenScadenze carries a description, a bank code and
 * name, a total, and the list of instalments, each a GenScadenzeList pairing a due date with an
 * amount.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Models
{
  public class GenScadenzeList
  {
    public GenScadenzeList()
    {
      this.sca_data          = null;
      this.sca_importo       = 0;
    }
    public DateTime?                        sca_data                { get; set; }
    public double                           sca_importo             { get; set; }
  }
  public class GenScadenze
  {
    public GenScadenze()
    {
      this.sca_desc  = "";
      this.sca_cod_ban = 0;
      this.sca_des_ban = "";
      this.sca_totale = 0;
      // sca_list starts null rather than empty, so it must be assigned before instalments are
      // added; sca_totale is not computed from the list here.
      this.sca_list = null;
    }
    public string                           sca_desc                { get; set; }
    public int                              sca_cod_ban             { get; set; }
    public string                           sca_des_ban             { get; set; }
    public double                           sca_totale              { get; set; }
    public List<GenScadenzeList>            sca_list                { get; set; }
  }
}
