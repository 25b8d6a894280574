/*
 * Carries the URL and local path of a cache item whose download just succeeded, for
 * FileUrlCache.ItemRefreshed.
 */
using System;

namespace Sydenor.Backend.Http
{
    public class FileUrlCacheEventArgs : EventArgs
    {
        public readonly string FilePath;

        public readonly string Url;

        public FileUrlCacheEventArgs(string url, string filePath)
        {
            this.Url = url;
            this.FilePath = filePath;
        }
    }
}
