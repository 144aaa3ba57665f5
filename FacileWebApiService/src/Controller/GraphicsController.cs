/*
 * Data shapes for chart and monitoring results: twelve-slot monthly series for sales, invoiced
 * amounts per registro, and collections against payments; grouped counts and values for the rental
 * fleet; and status counts for registry movements and paper FIR forms. The classes hold only
 * fields and properties. RisorseNoleggi, RisorseNoleggiate and MancatiRientri pass themselves to
 * DbUtils.Initialize when built. StatoNoleggio gathers lists of those three types.
 */
using System.Collections.Generic;

using FacileWebApiService.Helpers;


namespace FacileWebApiService.Controller
{
    public class VenditeMensili
    {
        public string name = "";
        /// <summary>
        /// Allocated as twelve zeros, so a series with no data still has twelve points rather than
        /// a null array.
        /// </summary>
        public double[] data = new double[12];
    }

    public class FatturatiMensili
    {
       public string name = "";
       public string registro = "";
       public double[] data = new double[12];
    }

    /// <summary>
    /// Holds one anno/mese row with both totals; unlike Incassi it uses properties and has no
    /// labels.
    /// </summary>
    public class DettaglioIncassi
    {
        public int anno { get; set; }
        public int mese { get; set; }
        public double tot_incassi { get; set; }
        public double tot_pagamenti { get; set; }
    }

    public class Incassi
    {
        public double[] tot_incassi = new double[12];
        public double[] tot_pagamenti = new double[12];
        /// <summary>
        /// Parallel to tot_incassi and tot_pagamenti by index; its entries stay null until
        /// assigned.
        /// </summary>
        public string[] labels = new string[12];
    }

    public class RisorseNoleggi
    {
        /// <summary>
        /// Passes itself by ref through the local e, so even if Initialize assigned a new object to
        /// that reference, the instance being built would still be this one.
        /// </summary>
        public RisorseNoleggi() { RisorseNoleggi e = this; DbUtils.Initialize<RisorseNoleggi>(ref e, false); }
        public int    ris_dep { get; set; }
        public string  dep_desc { get; set; }
        public short ris_flotta { get; set; }
        public short ris_tipologia { get; set; }
        public short ris_stato { get; set; }
        public int   ris_totale_risorse { get; set; }
        public double ris_valore { get; set; }
    }

    public class RisorseNoleggiate
    {
        public RisorseNoleggiate() { RisorseNoleggiate e = this; DbUtils.Initialize<RisorseNoleggiate>(ref e, false); }
        public short  nol_tipo_nolo { get; set; }
        public short ris_flotta { get; set; }
        public short ris_tipologia { get; set; }
        public int  ris_risorse_noleggiate { get; set; }
    }

    public class MancatiRientri
    {
        public MancatiRientri() { MancatiRientri e = this; DbUtils.Initialize<MancatiRientri>(ref e, false); }
        public short ris_flotta { get; set; }
        public short ris_tipologia { get; set; }
        public int  ris_mancati_rientri { get; set; }
    }

    public class StatoNoleggio
    {
        public StatoNoleggio()
        {
            // All three lists start empty, so callers can Add to them without null checks.
            risorse = new List<RisorseNoleggi> {};
            noleggiate = new List<RisorseNoleggiate> { };
            mancato_rientro = new List<MancatiRientri> {};
        }

        public List<RisorseNoleggi> risorse { get; set; }
        public List<RisorseNoleggiate> noleggiate { get; set; }
        public List<MancatiRientri> mancato_rientro { get; set; }
    }

    // -------------------------------------------
    // MONITOR REGISTRI E FIR

    public class MovimentiRegistroDetails
    {
       public int eer_id { get; set; }
       public string eer_code { get; set; }
       public double qta_car { get; set; }
       public double qta_sca { get; set; }
       public double qta_dst { get; set; }
    }

    public class MovimentiRegistri
    {
       public string rre_identificativo { get; set; }
       public string rre_descrizione { get; set; }
       public int   mov_tot { get; set; }
       public int   mov_non_inviati { get; set; }
       public int   mov_inviati { get; set; }
       public int   mov_in_attesa { get; set; }
       public int   mov_accettati { get; set; }
       public int   mov_respinti { get; set; }
       /// <summary>
       /// Has no initializer, so it is null until assigned, unlike the lists in StatoNoleggio.
       /// </summary>
       public List<MovimentiRegistroDetails> details_list { get; set; }
    }

    public class FirCartaceiEmessi
    {
       public string fir_blocco { get; set; }
       public string blo_descrizione { get; set; }
       public int   fir_totali { get; set; }
       public int   fir_da_vidimare { get; set; }
       public int   fir_in_attesa_vidimazione { get; set; }
       public int   fir_vidimati { get; set; }
       public int   fir_annullati { get; set; }
    }
}
