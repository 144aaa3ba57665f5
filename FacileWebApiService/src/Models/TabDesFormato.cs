/*
 * Three short-backed values; DES_TAB_FULL_SIN, being 0, is what an unset field holds.
 */
namespace FacileWebApiService.Models
{
    enum TabDesFormato : short
    {
        DES_TAB_FULL_SIN = 0,
        DES_TAB_FULL_PLU = 1,
        DES_TAB_SHORT = 2,
    }
}
