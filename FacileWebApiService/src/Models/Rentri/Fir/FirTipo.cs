/*
 * Short-backed enum with two values; CARTACEO is 0, so it is what default(FirTipo) yields.
 */
namespace FacileWebApiService.Models.Rentri.Fir
{
    enum FirTipo : short
    {
        CARTACEO = 0,
        DIGITALE = 1
    }
}
