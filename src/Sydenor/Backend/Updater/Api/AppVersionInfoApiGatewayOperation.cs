/*
 * Request that fetches the version manifest at rrc/rrc-versions.json on the CDN and yields it as a
 * CdnVersionInfoResult. It reads the whole response body, retries with a constant-delay policy,
 * and the given token can cancel it.
 */
using System.Net.Http;
using System.Threading;
using Sydenor.Backend.Http;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Settings;

namespace Sydenor.Backend.Updater.Api
{
    public class AppVersionInfoApiGatewayOperation : BaseCdnOperation<CdnVersionInfoResult>
    {
        private const string VersionInfoRelativePath = "rrc/rrc-versions.json";

        public AppVersionInfoApiGatewayOperation(CancellationToken ct = default)

            : base(AppConfig.ResolveCdnUri(VersionInfoRelativePath), HttpCompletionOption.ResponseContentRead,
                new RetryHttpRequestAsyncPolicy.Builder().WithConstDelay(3, 1).Build(), ct)
        {
        }
    }
}
