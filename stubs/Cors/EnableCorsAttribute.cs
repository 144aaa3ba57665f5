// Stand-in for Microsoft.AspNet.WebApi.Cors (not served here): EnableCorsAttribute adds the
// Access-Control-Allow-* headers it is given to every response of the controller or action.
using System;
using System.Web.Http.Filters;

namespace System.Web.Http.Cors
{
    /// <summary>
    /// Adds these headers to every response whatever the Origin; Web API's attribute matches the
    /// origin and answers preflight requests.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class EnableCorsAttribute : ActionFilterAttribute
    {
        private readonly string _origins, _headers, _methods;

        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            _origins = origins;
            _headers = headers;
            _methods = methods;
        }

        public override void OnActionExecuted(HttpActionExecutedContext context)
        {
            var response = context.Response ?? (context.Exception as HttpResponseException)?.Response;
            if (response == null)
                return;
            response.Headers.Remove("Access-Control-Allow-Origin");
            response.Headers.TryAddWithoutValidation("Access-Control-Allow-Origin", _origins);
            response.Headers.TryAddWithoutValidation("Access-Control-Allow-Headers", _headers);
            response.Headers.TryAddWithoutValidation("Access-Control-Allow-Methods", _methods);
        }
    }
}
