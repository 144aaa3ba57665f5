/*
 * SchedaPNota carries tot_dare, tot_avere and tot_saldo with a list of SchedaPNotaRows. Each row
 * holds a dated entry with its document number and date, sez, importo, clfo, descac and row_saldo.
 * Both types go through DbUtils.Initialize when constructed.
 */
using System;
using System.Collections.Generic;

namespace FacileWebApiService.ViewModel
{
    public class SchedaPNotaRows
    {
        public int row_codice { get; set; }
        public string row_tipo { get; set; }
        public DateTime? row_data { get; set; }
        public string row_n_doc { get; set; }
        public DateTime? row_d_doc { get; set; }
        public int row_sez { get; set; }
        public double row_importo { get; set; }
        public string row_clfo { get; set; }
        public string row_descac { get; set; }
        public double row_saldo { get; set; }
        public SchedaPNotaRows()
        {
            SchedaPNotaRows e = this;
            Helpers.DbUtils.Initialize(ref e, false);
        }
    }

    public class SchedaPNota
    {
        public double tot_dare { get; set; }
        public double tot_avere { get; set; }
        public double tot_saldo { get; set; }
        public List<SchedaPNotaRows> rows { get; set; }
        public SchedaPNota()
        {
            SchedaPNota e = this;
            Helpers.DbUtils.Initialize(ref e, false);
            // rows is assigned after Initialize, so a new SchedaPNota always starts with an empty,
            // non-null list.
            rows = new List<SchedaPNotaRows>();
        }
    }
}
