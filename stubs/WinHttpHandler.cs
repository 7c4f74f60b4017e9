// Stand-in for System.Net.Http.WinHttpHandler, compiled into the service when not building on
// Windows (the real one calls Windows' winhttp.dll). It hands every request on to HttpClientHandler
// over HTTP/1.1, the one version Mono's client speaks.
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Http
{
    public class WinHttpHandler : HttpClientHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Version = HttpVersion.Version11;
            return base.SendAsync(request, cancellationToken);
        }
    }
}
