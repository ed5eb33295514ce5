// Stand-in for Cysharp's YetAnotherHttpHandler (Cysharp.Net.Http), written for this project: every request
// goes on to .NET's SocketsHttpHandler as HTTP/2 (plain-text addresses by prior knowledge, TLS ones by ALPN).
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Cysharp.Net.Http
{
    public class YetAnotherHttpHandler : DelegatingHandler
    {
        public YetAnotherHttpHandler() : base(new SocketsHttpHandler())
        {
        }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            request.Version = HttpVersion.Version20;
            request.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
            return base.SendAsync(request, cancellationToken);
        }
    }
}
