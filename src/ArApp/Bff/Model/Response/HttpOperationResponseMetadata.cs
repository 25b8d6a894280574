/*
 * HTTP response metadata: entity tag, last-modified time and content size, each possibly absent.
 */
using System;

namespace ArApp.Bff.Model.Response
{
    public class HttpOperationResponseMetadata
    {
        public string ETag { get; set; }

        public DateTimeOffset? LastModified { get; set; }

        public long? ContentSize { get; set; }
    }
}
