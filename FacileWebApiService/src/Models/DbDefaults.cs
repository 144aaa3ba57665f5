namespace FacileWebApiService.Models
{
    /// <summary>
    /// Document types (fat_tipo) and stored document statuses (fat_status) that the document
    /// routes name.
    /// </summary>
    public static class DbDefaults
    {
        // Tipi documento
        public const short vFatFat = 0;     // Fattura
        public const short vFatNdc = 3;     // Nota di credito
        public const short vFatDdt = 4;     // Fattura con dati di trasporto (accompagnatoria)
        public const short vFatCor = 5;     // Corrispettivo / ricevuta fiscale
        public const short vFatOci = 7;     // Ordine cliente
        public const short vFatOcf = 9;     // Ordine fornitore
        public const short vFatFpr = 13;    // Fattura pro forma

        // Stati documento
        public const short vDocStatusAcquisito = 0;     // in acquisizione, modificabile
        public const short vDocStatusAnnullato = 2;     // conferma annullata
    }

    /// <summary>
    /// Kind of electronic invoice sent to the e-invoice hub.
    /// </summary>
    public enum TipoFe : short
    {
        FatturaPassiva = 1
    }
}
