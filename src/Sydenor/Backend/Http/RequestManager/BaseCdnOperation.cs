/*
 * Base for operations that always send GET to a complete URI. It skips the host-and-path joining
 * and adds no auth validators.
 */
using System.Net.Http;
using System.Threading;
using Sydenor.Backend.Auth;

namespace Sydenor.Backend.Http.RequestManager
{
    public abstract class BaseCdnOperation<T> : BaseHttpApiOperation<T>
    {
        protected BaseCdnOperation(System.Uri uri, 
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead, 
            IRetryHttpRequestAsyncPolicy retryPolicy = null,
            CancellationToken cancellationToken = default)
            : base(System.Net.Http.HttpMethod.Get, uri, completionOption, retryPolicy, cancellationToken)
        {
        }
    }
}
