
/*
 * Public short-backed choice among COM, LAN and API; COM, at 0, is the default.
 */
namespace FacileWebApiService.ViewModel
{
    public enum WieightConType : short
    {
        COM = 0,
        LAN = 1,
        API = 2,
    }
}
