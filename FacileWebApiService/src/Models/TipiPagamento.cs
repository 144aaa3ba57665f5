namespace FacileWebApiService.Models
{
    /// <summary>
    /// Kinds of payment as stored in pag_tipo_pag. PagamentiDb.Write gives every named pag_tipo a
    /// code from 1 up; 0, the code it starts from, is a mixed payment, which still gets due dates.
    /// </summary>
    enum TipiPagamento
    {
        Misti = 0
    }
}
