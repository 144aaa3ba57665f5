/*
 * Selects between two methods, PBES at 0 and SHA256 at 1.
 */
using System.Web.Http;

namespace FacileWebApiService.Models
{
    public enum CryptMethod : short
    {
        PBES = 0,
        SHA256 = 1
    }
}
