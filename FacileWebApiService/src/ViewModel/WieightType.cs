
/*
 * SCONOSCIUTO holds 0, so an unset WieightType value falls back to it.
 */
namespace FacileWebApiService.ViewModel
{
    public enum WieightType : short
    {
        SCONOSCIUTO = 0,
        DIBAL = 1,
        NONIS = 2,
        WUNDER = 3,
        TPWP = 4,
    }
}
