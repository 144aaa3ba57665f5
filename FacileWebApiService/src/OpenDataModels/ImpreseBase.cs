/*
 * Plain data classes for company records, with no behaviour and only public settable properties.
 * ImpreseBase holds identity and address fields, Dettaglio holds registry details, and
 * BilancioAnno holds one year of financial figures. Bilanci groups BilancioAnno entries as a list,
 * and Gps holds a coordinate list. Apart from Bilanci, no class here refers to another.
 */
using System;

namespace FacileWebApiService.OpenDataModels
{
    public class Gps
    {
        /// <summary>
        /// A bare list of doubles; the code fixes neither how many there are nor their order.
        /// </summary>
        public System.Collections.Generic.List<double> coordinates { get; set; }
    }

    public class BilancioAnno
    {
        public DateTime? data_chiusura_bilancio { get; set; }
        public double fatturato { get; set; }
        public double utile { get; set; }
        public int dipendenti { get; set; }
        public double capitale_sociale { get; set; }
    }

    public class Bilanci
    {
        public System.Collections.Generic.List<BilancioAnno> anno { get; set; }
    }

    public class Dettaglio
    {
        public string rea { get; set; }
        public string cciaa { get; set; }
        public string codice_ateco { get; set; }
        public string descrizione_ateco { get; set; }
        public string codice_natura_giuridica { get; set; }
        public DateTime? data_inizio_attivita { get; set; }
        public string pec { get; set; }
        public bool cessata { get; set; }
    }

    public class ImpreseBase
    {
        public string cf { get; set; }
        public string denominazione { get; set; }
        public string piva { get; set; }
        public string toponimo { get; set; }
        public string via { get; set; }
        public string civico { get; set; }
        public string indirizzo { get; set; }
        public string comune { get; set; }
        public string frazione { get; set; }
        public string provincia { get; set; }
        public string stato_attivita { get; set; }
        /// <summary>
        /// These three timestamps are int values, not DateTime like data_iscrizione, so any date
        /// meaning is left to the code that reads them.
        /// </summary>
        public int timestamp { get; set; }
        public int timestamp_creation { get; set; }
        public int timestamp_last_update { get; set; }
        public string cap { get; set; }
        public string codice_destinatario { get; set; }
        public string id { get; set; }
        public DateTime? data_iscrizione { get; set; }
    }
}
