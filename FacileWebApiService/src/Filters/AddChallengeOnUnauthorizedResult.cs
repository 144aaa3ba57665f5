/*
 * Wraps another action result so that an unauthorized response carries a WWW-Authenticate
 * challenge: the inner result runs first, and only a 401 response gets the header added.
 */
namespace FacileWebApiService.Filters;

using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Linq;

public class AddChallengeOnUnauthorizedResult : IHttpActionResult
{
    public AddChallengeOnUnauthorizedResult(AuthenticationHeaderValue challenge, IHttpActionResult innerResult)
    {
        this.challenge = challenge;
        this.innerResult = innerResult;
    }

    public AuthenticationHeaderValue challenge { get; }

    public IHttpActionResult innerResult { get; }

    public async Task<HttpResponseMessage> ExecuteAsync(CancellationToken cancellationToken)
    {
        HttpResponseMessage response = await innerResult.ExecuteAsync(cancellationToken);

        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Only add one challenge per authentication scheme.
            if (!response.Headers.WwwAuthenticate.Any((h) => h.Scheme == challenge.Scheme))
            {
                // Schemes are compared with plain string equality, so a scheme differing only in
                // letter case counts as new and a second header is added.
                response.Headers.WwwAuthenticate.Add(challenge);
            }
        }

        return response;
    }
}
