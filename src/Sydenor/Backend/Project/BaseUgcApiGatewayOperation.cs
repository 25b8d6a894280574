using System.Net.Http;
using System.Threading;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Settings;

namespace Sydenor.Backend.Project
{
    /// <summary>
    /// A call to the UGC API gateway (the "tasks" of uploaded projects) at <see cref="AppConfig.UGCApiGatewayUrl"/>;
    /// <see cref="HttpRequestManager"/> adds the user's token.
    /// </summary>
    public abstract class BaseUgcApiGatewayOperation<T> : BaseAuthHttpApiOperation<T>
    {
        /// <summary>
        /// Only the endpoint path varies. The base URL is always AppConfig.UGCApiGatewayUrl.
        /// </summary>
        protected BaseUgcApiGatewayOperation(HttpMethod method,
            string endpointPath,
            HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead,
            IRetryHttpRequestAsyncPolicy retryPolicy = null,
            CancellationToken cancellationToken = default)
            : base(method, AppConfig.UGCApiGatewayUrl, endpointPath, completionOption, retryPolicy, cancellationToken)
        {
        }
    }
}
