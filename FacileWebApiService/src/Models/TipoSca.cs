namespace FacileWebApiService.Models
{
    /// <summary>
    /// Zero means customers, so an unset field is read as a customer due date.
    /// </summary>
    enum TipoSca : short
    {
        SCAD_CLI = 0, /* SCADENZE SU CLIENTI  */
        SCAD_FOR = 1  /* SCADENZE SU FORNITORI */
    }
}
