using System.Net.Http;

namespace Sydenor.Backend.Http
{
    public interface IHttpClientFactory
    {
        /// <summary>
        /// A client that adds no User-Agent of its own; see CreateWithUA.
        /// </summary>
        HttpClient Create();

        /// <summary>A client that sends the program's User-Agent.</summary>
        HttpClient CreateWithUA();
    }
}
