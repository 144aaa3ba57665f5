using System.Collections.Generic;

namespace FacileWebApiService.ViewModel
{
    /// <summary>
    /// Article enquiry: the article found by code or barcode and its figures for each warehouse;
    /// dep_list stays null when no warehouse is open to web enquiries.
    /// </summary>
    public class InterrogaArt
    {
        public string codice { get; set; } = "";
        public string desc { get; set; } = "";
        public List<InterrogaArtInfo> dep_list { get; set; }
    }

    /// <summary>
    /// Figures of the article in one warehouse: stock and ordered quantities from the counters,
    /// minimum stock, quantities loaded, unloaded and sold in the period, and whether the article
    /// is in the warehouse's assortment (it is unless the warehouse excludes it).
    /// </summary>
    public class InterrogaArtInfo
    {
        public int dep_cod { get; set; }
        public string dep_desc { get; set; } = "";
        public double esistenza { get; set; }
        public double qta_ord_cli { get; set; }
        public double qta_ord_for { get; set; }
        public double scorta_min { get; set; }
        public double differenza { get; set; }
        public double qta_venduta { get; set; }
        public double qta_caricata { get; set; }
        public double qta_scaricata { get; set; }
        public bool assortimento { get; set; } = true;
    }
}
