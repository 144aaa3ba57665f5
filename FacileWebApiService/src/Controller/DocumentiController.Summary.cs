using System.Web.Http.Cors;
using FacileWebApiService.Helpers;

namespace FacileWebApiService.Controller;

/// <summary>
/// Adds no actions of its own, so it exposes only what RsaApiController provides, with CORS open to
/// any origin, header and method.
/// </summary>
public partial class DocumentiController : RsaApiController
{
}
