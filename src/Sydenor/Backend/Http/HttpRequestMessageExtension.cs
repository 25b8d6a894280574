/*
 * Helpers on HttpRequestMessage: a per-request timeout kept in the request's Options under a
 * private key, and a Bearer Authorization header.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Sydenor.Backend.Http
{
    public static class HttpRequestMessageExtension
    {
        private static readonly HttpRequestOptionsKey<TimeSpan> TimeoutKey = new HttpRequestOptionsKey<TimeSpan>("Sydenor.Timeout");

        /// <summary>The request's own timeout, honoured by <see cref="TimeoutHandler"/>: it ends in a <see cref="TimeoutException"/>.</summary>
        public static void SetTimeout(this HttpRequestMessage request, TimeSpan timeout)
        {
            request.Options.Set(TimeoutKey, timeout);
        }

        public static TimeSpan? GetTimeout(this HttpRequestMessage request)
        {
            // Null means no timeout was set, which is different from a zero TimeSpan.
            return request.Options.TryGetValue(TimeoutKey, out TimeSpan timeout) ? timeout : (TimeSpan?)null;
        }

        public static void SetJwtToken(this HttpRequestMessage request, string token)
        {
            // This replaces any Authorization header the request already had.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }
    }
}
