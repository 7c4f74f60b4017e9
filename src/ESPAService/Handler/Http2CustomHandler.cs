/*
 * Makes requests sent through WinHTTP ask for HTTP/2.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Http;

namespace ESPAService.Handler
{
    /**
     * Sends every request as HTTP/2.
     */
    public class Http2CustomHandler : WinHttpHandler
    {
        /// <summary>
        /// The version is set on each request just before it is handed to WinHttpHandler.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Version = new Version("2.0");
            return base.SendAsync(request, cancellationToken);
        }
    }
}
