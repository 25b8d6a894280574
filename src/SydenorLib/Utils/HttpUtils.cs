using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SydenorLib.Utils
{
    public static class HttpUtils
    {
        /// <summary>
        /// The endpoint under the host, keeping the host's own path: the path may start with a slash or not.
        /// </summary>
        public static Uri CreateEndpointUri(Uri host, string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return host;
            }

            return new Uri(host.AbsoluteUri.TrimEnd('/') + "/" + path.TrimStart('/'));
        }

        public static string UrlEncode(string value)
        {
            return Uri.EscapeDataString(value ?? string.Empty);
        }

        public static void AddRequestMessageHeaderAcceptJson(HttpRequestMessage request)
        {
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        }
    }
}
