/*
 * Event data holding the URL of a media item and its bytes.
 */
using System;

namespace Sydenor.Backend.Http
{
    public class MediaCacheEventArgs : EventArgs
    {
        public MediaCacheEventArgs(string url, byte[] data)
        {
            Url = url;
            Data = data;
        }

        public string Url { get; }

        public byte[] Data { get; }
    }
}
