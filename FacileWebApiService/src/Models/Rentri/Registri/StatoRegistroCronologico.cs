using System.Xml.Serialization;

namespace FacileWebApiService.Models.Rentri.Registri
{
    /// <summary>
    /// Values follow the order a register moves through with RENTRI; zero is the initial state, so
    /// new records start as generated.
    /// </summary>
    public enum StatoRegistroCronologico : short
    {
        // Generato e non ancora sottomesso (DEFAULT)
        GENERATO = 0,

        // Sottomesso a RENTRI e in validazione
        INVIATO_IN_VALIDAZIONE = 1,

        // Validato da RENTRI
        VALIDATO = 2,

        // Validato da RENTRI con segnalazioni
        VALIDATO_CON_SEGNALAZIONI = 3,

        // Trasferito in conservazione
        IN_CONSERVAZIONE = 4,
    }

}
