// Stand-in for Web API's self-host (Microsoft.AspNet.WebApi.SelfHost, not served here): an
// HttpListener on the configured base address that hands each request to an HttpServer built on
// the given configuration and writes its answer back.
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace System.Web.Http.SelfHost
{
    /// <summary>
    /// Serves a Web API configuration through an HttpListener at the base address; OpenAsync
    /// returns an already completed task and requests are taken on a background task.
    /// </summary>
    public class HttpSelfHostConfiguration : HttpConfiguration
    {
        public HttpSelfHostConfiguration(string baseAddress) { BaseAddress = new Uri(baseAddress); }
        public Uri BaseAddress { get; }
    }

    /// <summary>
    /// Unlike the Web API self-host, whose HttpSelfHostServer is itself an HttpServer, this class
    /// only implements IDisposable and builds its own HttpServer in OpenAsync, so it cannot be used
    /// as a message handler and has no constructor taking a dispatcher.
    /// </summary>
    public class HttpSelfHostServer : IDisposable
    {
        private readonly HttpSelfHostConfiguration _configuration;
        private readonly HttpListener _listener = new HttpListener();
        private HttpMessageInvoker _invoker;

        public HttpSelfHostServer(HttpSelfHostConfiguration configuration) { _configuration = configuration; }

        public Task OpenAsync()
        {
            string prefix = _configuration.BaseAddress.GetLeftPart(UriPartial.Path);
            _listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            _invoker = new HttpMessageInvoker(new HttpServer(_configuration));
            _listener.Start();
            Task.Run(Listen);
            return Task.CompletedTask;
        }

        public Task CloseAsync()
        {
            if (_listener.IsListening)
                _listener.Stop();
            return Task.CompletedTask;
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Answer(context));
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            try
            {
                // Mono's listener hands on a request it has already refused and answered (a POST or
                // PUT without Content-Length gets 411): its action is not run.
                if (context.Response.StatusCode != (int)HttpStatusCode.OK)
                    return;
                var request = new HttpRequestMessage(new HttpMethod(context.Request.HttpMethod), context.Request.Url);
                var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                request.Content = new ByteArrayContent(body.ToArray());
                foreach (string name in context.Request.Headers)
                {
                    string[] values = context.Request.Headers.GetValues(name);
                    if (!request.Headers.TryAddWithoutValidation(name, values))
                        request.Content.Headers.TryAddWithoutValidation(name, values);
                }
                using (HttpResponseMessage response = await _invoker.SendAsync(request, CancellationToken.None))
                {
                    context.Response.StatusCode = (int)response.StatusCode;
                    foreach (var header in response.Headers)
                        context.Response.Headers.Add(header.Key, string.Join(",", header.Value));
                    byte[] content = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync();
                    if (response.Content != null)
                        foreach (var header in response.Content.Headers.Where(h => h.Key != "Content-Length"))
                            context.Response.Headers.Add(header.Key, string.Join(",", header.Value));
                    context.Response.ContentLength64 = content.Length;
                    await context.Response.OutputStream.WriteAsync(content, 0, content.Length);
                }
            }
            catch (Exception)
            {
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
