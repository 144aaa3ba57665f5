namespace FacileWebApiService.Models
{
    /// <summary>
    /// Months by their Italian names, numbered as DateTime.Month (January is 1), so a value
    /// compares straight with a date's month.
    /// </summary>
    enum Month : short
    {
        Gennaio = 1,
        Febbraio = 2,
        Marzo = 3,
        Aprile = 4,
        Maggio = 5,
        Giugno = 6,
        Luglio = 7,
        Agosto = 8,
        Settembre = 9,
        Ottobre = 10,
        Novembre = 11,
        Dicembre = 12
    }
}
