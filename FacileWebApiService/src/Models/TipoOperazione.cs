namespace FacileWebApiService.Models
{
    /// <summary>
    /// Zero is a normal due date, which is also what an unset field becomes.
    /// </summary>
    enum TipoOperazione : short
    {
        NORMALE = 0, /* Scadenza normale          */
        CHIUSURA = 1, /* Scadenza di chiusura      */
        /// <summary>
        /// Closing entry that is left out of the count, unlike CHIUSURA.
        /// </summary>
        CHIUDI_NO = 2, /* Scadenza di chiusura no-conteggio */
        APERTURA = 3  /* Scadenza di apertura      */
    }
}
