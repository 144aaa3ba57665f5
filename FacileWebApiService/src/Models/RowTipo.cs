/*
 * Int-backed pair of values; DARE, being 0, is the default for an unset field.
 */
namespace FacileWebApiService.Models
{
    enum RowTipo
    {
        DARE = 0,
        AVERE = 1
    }
}
