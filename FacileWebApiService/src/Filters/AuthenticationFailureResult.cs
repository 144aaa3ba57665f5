/*
 * Builds a 401 Unauthorized response carrying the given reason phrase and linked to the
 * originating request, for use as an action result.
 */
namespace FacileWebApiService.Filters;

using System.Net.Http;
using System.Net;
using System.Threading;
using System;
using System.Threading.Tasks;
using System.Web.Http;

public class AuthenticationFailureResult : IHttpActionResult
{
    public AuthenticationFailureResult(String reasonPhrase, HttpRequestMessage request)
    {
        this.reasonPhrase = reasonPhrase;
        this.request = request;
    }

    public String reasonPhrase { get; private set; }

    public HttpRequestMessage request { get; private set; }

    public Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
    {
        // The response is built synchronously and returned as an already completed task; the
        // cancellation token is not consulted.
        return Task.FromResult(Execute());
    }

    private HttpResponseMessage Execute()
    {
        return new HttpResponseMessage(HttpStatusCode.Unauthorized) { RequestMessage = request, ReasonPhrase = reasonPhrase };
    }
}
