namespace FacileWebApiService.Models
{
    /// <summary>
    /// Underlying type is int, unlike the short-backed lists; values run 1 to 7 with no zero, so a
    /// default-initialised field matches no member.
    /// </summary>
    enum Registro
    {
        LIBRO_GIORNALE = 1, /* Tutte le operazioni                                                            */
        ACQUISTI = 2, /* Fatture elettroniche di acquisto da fornitori                                  */
        FATTURE_EMESSE = 3, /* Fatture elettroniche di vendita a clienti                                      */
        CORRISPETTIVI = 4, /* Documenti fiscali di svendita a clienti privati                                */
        /// <summary>
        /// The only journal here without a description; keep the value 5 fixed since later members
        /// follow it.
        /// </summary>
        FATTURE_SOSP = 5,
        ACQUISTI_CEE = 6, /* Fatture elettroniche di acquisto da fornitori esteri dell'Unione Europea       */
        FATTURE_EMESSE_CEE = 7  /* Fatture elettroniche di vendita a clienti esteri dell'Unione Europea           */
    }
}
