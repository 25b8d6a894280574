/*
 * Holds the ETag, last-modified time and content size of an API response, and converts the BFF
 * response metadata type into it field by field.
 */
using System;
using ArApp.Bff.Model.Response;

namespace Sydenor.Backend.Http.RequestManager
{
    public class ApiOperationResponseMetadata
    {
        public string ETag { get; set; }
        public DateTimeOffset? LastModified { get; set; }
        public long? ContentSize { get; set; }
    }

    public static class ApiOperationResponseMetadataExtensions
    {
        public static ApiOperationResponseMetadata FromBffMetadata(this HttpOperationResponseMetadata metadata)
        {
            // A null source gives null, not an empty metadata object, so callers must check the
            // result.
            if (metadata == null)
            {
                return null;
            }
            
            return new ApiOperationResponseMetadata
            {
                ETag = metadata.ETag,
                LastModified = metadata.LastModified,
                ContentSize = metadata.ContentSize
            };
        }
    }
}
