/*
 * Shape of a transport departure: a nested Conducente, the two targa strings, percorso, a bool
 * flag, the start time and annotazioni. The start time is a non-nullable DateTime, so an unset
 * value reads as DateTime.MinValue.
 */
using System;
namespace FacileWebApiService.ViewModel.Rentri
{
    public class DatiTrasportoPartenza
    {
        public Conducente conducente { get; set; }
        public string targa_automezzo { get; set; }
        public string targa_rimorchio { get; set; }
        public string percorso { get; set; }
        public bool presa_in_carico_rimorchio_precedente { get; set; }
        public DateTime data_ora_inizio_trasporto { get; set; }
        public string annotazioni { get; set; }
    }
}
