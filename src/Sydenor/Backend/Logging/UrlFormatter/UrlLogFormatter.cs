using System;

namespace Sydenor.Backend.Logging.UrlFormatter
{
    /// <summary>URLs as they may be logged: without query and fragment, which can carry signatures and tokens.</summary>
    public static class UrlLogFormatter
    {
        public static string Format(Uri uri)
        {
            if (uri == null)
            {
                return null;
            }

            return uri.IsAbsoluteUri ? uri.GetLeftPart(UriPartial.Path) : uri.OriginalString.Split('?', '#')[0];
        }
    }
}
