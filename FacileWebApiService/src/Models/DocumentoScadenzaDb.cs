namespace FacileWebApiService.Models
{
    /// <summary>
    /// Payment documents of admin.scapaghe: the relation (dsp_relaz) they belong to.
    /// </summary>
    public class DocumentoScadenzaDb
    {
        public const short RELAZ_CLIENTI = 0;
        public const short RELAZ_FORNIT = 1;
    }
}
