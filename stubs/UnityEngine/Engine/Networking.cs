// Part of the stand-in for the Unity engine (UnityEngine.dll), because Unity cannot run here.
// UnityWebRequest doing real HTTP through System.Net.Http (only what src/ uses: a PUT upload).
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public enum HttpForcedVersion
    {
        NotForced,
        HTTP1_0,
        HTTP1_1,
        HTTP2
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] Data;

        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            Data = data;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// Every request shares this client and its thirty-minute limit, while a Unity request
        /// waits without limit unless its timeout is set.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        private readonly string url;
        private readonly string method;

        private UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public HttpForcedVersion httpForcedVersion { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }

        public static UnityWebRequest Put(string uri, string bodyData) =>
            new UnityWebRequest(uri, "PUT") { uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(bodyData ?? "")) };

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            Task.Run(async () =>
            {
                try
                {
                    var request = new HttpRequestMessage(new HttpMethod(method), url);
                    if (httpForcedVersion == HttpForcedVersion.HTTP2)
                    {
                        request.Version = HttpVersion.Version20;
                        request.VersionPolicy = HttpVersionPolicy.RequestVersionOrLower;
                    }
                    else if (httpForcedVersion != HttpForcedVersion.NotForced)
                    {
                        request.Version = httpForcedVersion == HttpForcedVersion.HTTP1_0 ? HttpVersion.Version10 : HttpVersion.Version11;
                    }

                    if (uploadHandler != null)
                    {
                        request.Content = new ByteArrayContent(uploadHandler.Data ?? new byte[0]);
                        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    }

                    using (var response = await Client.SendAsync(request).ConfigureAwait(false))
                    {
                        // Only the status code is kept, so a 4xx or 5xx reply leaves error null
                        // here, while Unity sets error to text such as "HTTP/1.1 404 Not Found".
                        responseCode = (long)response.StatusCode;
                    }
                }
                catch (Exception e)
                {
                    error = e.Message;
                    responseCode = 0;
                }

                op.Complete();
            });
            return op;
        }

        public void Dispose()
        {
            uploadHandler?.Dispose();
        }
    }
}
