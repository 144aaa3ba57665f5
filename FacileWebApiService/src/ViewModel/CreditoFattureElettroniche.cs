/*
 * Plain holder for electronic-invoice credit counters and a password. The constructor starts every
 * counter at zero, local at false and password as an empty string rather than null.
 */
namespace FacileWebApiService.ViewModel
{
    public class CreditoFattureElettroniche
    {
        public bool local { get; set; }
        public int credito_acq { get; set; }    // totale acquistati
        public int credito_uti { get; set; }    // totale utilizzati
        public int credito_off { get; set; }    // totale credito offerto
        public int credito_residuo { get; set; }    // totale residui
        public string password { get; set; }
        public CreditoFattureElettroniche()
        {
            local = false;
            credito_acq = 0;    
            credito_uti = 0;    
            credito_off = 0;    
            credito_residuo = 0;    
            password= "";            
        }
    }
}
