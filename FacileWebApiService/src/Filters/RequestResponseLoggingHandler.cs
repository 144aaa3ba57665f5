/*
 * Message handler that logs traffic around the rest of the pipeline: the request before it is
 * passed on, then the status code and optionally the headers and body of the response. Each part
 * is switched by startup options read again at every check. Authorization headers are left out,
 * and request bodies are cut before any 'password' text.
 */
namespace FacileWebApiService.Filters;

using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using FacileWebApiService.Helpers;
using Serilog;

public class RequestResponseLoggingHandler : DelegatingHandler
{
    protected override async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (DbUtils.GetStartupOptions().LogRequest)
        {
            await LogRequest(request);
        }

        // Runs the rest of the pipeline; everything logged after this describes its response.
        HttpResponseMessage response = await base.SendAsync(request, cancellationToken);

        if (DbUtils.GetStartupOptions().LogResponse)
        {
            Log.Information($"Response: {response.StatusCode}");
        }

        if (DbUtils.GetStartupOptions().LogResponseBody)
        {
            await LogResponse(response);
        }

        return response;
    }

    private async Task LogRequest(HttpRequestMessage request)
    {
        var remoteAddress = "";
        try
        {
            // The remote endpoint property is read through dynamic; if it is absent, null or has
            // no Address, the address stays empty and logging goes on.
            if (request.Properties.ContainsKey("System.ServiceModel.Channels.RemoteEndpointMessageProperty"))
            {
                dynamic remoteEndpointMessage = request.Properties["System.ServiceModel.Channels.RemoteEndpointMessageProperty"];
                if (remoteEndpointMessage != null)
                {
                    remoteAddress = remoteEndpointMessage.Address;
                }
            }
        }
        catch (Exception)
        {
            // ignored
        }

        var referrer = request.Headers.Referrer?.ToString() ?? "No referer";
        
        var logMessage = "Request: " + remoteAddress + " - " + request.Method + " - Url : " + request.RequestUri + " - Referer : " + referrer;
        
        Log.Information(logMessage);

        if (request.Headers != null)
        {
            // One line per header, with multiple values joined by commas; Authorization is
            // filtered out case-insensitively so credentials are not written.
            logMessage = string.Join(Environment.NewLine, request.Headers
                .Where(h => !h.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
                .Select(h => h.Key + ": " + string.Join(", ", h.Value)));
            if (!String.IsNullOrWhiteSpace(logMessage))
            {
                Log.Information("Request Headers: " + logMessage);
            }
        }

        if (request.Content != null)
        {
            logMessage = await request.Content.ReadAsStringAsync();
            
            // Everything from the first 'password', in any letter case, is dropped:
            // {"user":"a","password":"x"} is logged as {"user":"a","...
            var index = logMessage.IndexOf("password", StringComparison.InvariantCultureIgnoreCase);
            if (index >= 0)
            {
                logMessage = logMessage.Substring(0, index);
                logMessage = logMessage + "...";
            }

            if (!String.IsNullOrWhiteSpace(logMessage))
            {
                Log.Information("Request Content: " + logMessage);
            }
        }
    }

    private async Task LogResponse(HttpResponseMessage response)
    {
        var logMessage = $"Response: {response.StatusCode}";
        Log.Information(logMessage);

        
        if (response.Headers != null)
        {
            // HttpResponseMessage.Headers excludes content headers such as Content-Type, so those
            // are not logged here.
            logMessage = response.Headers.ToString() ?? "";
            if (!String.IsNullOrWhiteSpace(logMessage))
            {
                Log.Information("Response Headers: " + logMessage);
            }
        }

        // The body option is checked again here, so this method logs no body unless that option is
        // on.
        if (DbUtils.GetStartupOptions().LogResponseBody && response.Content != null)
        {
            logMessage = await response.Content.ReadAsStringAsync();
            if (!String.IsNullOrWhiteSpace(logMessage))
            {
                Log.Information("Response Content: " + logMessage);
            }
        }
    }
}
