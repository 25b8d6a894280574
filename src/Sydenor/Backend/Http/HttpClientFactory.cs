/*
 * Builds HttpClient instances on a SocketsHttpHandler wrapped in TimeoutHandler, with the client's
 * own timeout set to infinite so that only per-request timeouts apply.
 */
using System.Net.Http;
using System.Threading;
using JetBrains.Annotations;
using Sydenor.Backend.Settings;

namespace Sydenor.Backend.Http
{
    /// <summary>Clients without a global timeout: each request carries its own (<see cref="TimeoutHandler"/>).</summary>
    [UsedImplicitly]
    public class HttpClientFactory : IHttpClientFactory
    {
        public const string UserAgentProduct = "SydenorRouteCreator";

        public HttpClient Create()
        {
            return new HttpClient(new TimeoutHandler(new SocketsHttpHandler())) { Timeout = Timeout.InfiniteTimeSpan };
        }

        public HttpClient CreateWithUA()
        {
            HttpClient client = Create();
            // TryParseAdd adds "SydenorRouteCreator/" plus the app version, and skips the header
            // instead of throwing if that text does not parse.
            client.DefaultRequestHeaders.UserAgent.TryParseAdd(UserAgentProduct + "/" + AppConfig.Version);
            return client;
        }
    }
}
