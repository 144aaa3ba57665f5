/*
 * Holds one row of a distinta as a bag of settable fields: dis_ values from the row itself, and
 * ana_ and mis_ values from the article and its unit. The constructor hands each new instance to
 * DbUtils.Initialize before any field is set.
 */
namespace FacileWebApiService.Controller
{
    using System;
    using System.Data.Odbc;
    using Helpers;
    using Models;

    /**
     * Struttura conenete le righe presenti nella distinta
     */
    public class DistintaRow
    {
        public double dis_idx { get; set; }
        public string dis_master { get; set; }
        public string dis_slave { get; set; }
        public double dis_qta { get; set; }
        public double dis_sfrido { get; set; }
        public double dis_sec_scelta { get; set; }
        public int dis_colli_sec_scelta { get; set; }
        public double dis_rimanenza { get; set; }
        public int dis_colli_rimanenza { get; set; }
        public double dis_prezzo { get; set; }
        public double dis_qta_prod { get; set; }
        public string ana_desc1 { get; set; }
        public bool ana_no_eti_print { get; set; }
        public int ana_mis { get; set; }
        public string mis_desc { get; set; }
        public string mis_abbr { get; set; }
        // 20240909 Aggiunti campi scadenza, partita, 
        public int partita { get; set; }
        public DateTime? scadenza { get; set; }
        public int colli { get; set; }
        public string img_data { get; set; }

        public DistintaRow()
        {
            // A class instance cannot pass this by ref, so a local copy of the reference is passed
            // instead; it points at the same object, so whatever Initialize sets lands on this
            // row.
            DistintaRow row = this;
            DbUtils.Initialize(ref row);
        }
    }
}
