/*
 * Shared download defaults: a 30-second request timeout, and a Content-Length read that accepts a
 * null response or null content.
 */
using System;
using System.Net.Http;

namespace Sydenor.Backend.Http
{
    public static class Downloader
    {
        public static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(30);

        /// <summary>The response's Content-Length, or 0 when it has none.</summary>
        public static long GetContentLengthHeaderValue(HttpResponseMessage response)
        {
            // A missing response, a missing content and a missing header all give 0, so 0 cannot
            // tell empty content from unknown length.
            return response?.Content?.Headers.ContentLength ?? 0;
        }
    }
}
