/*
 * Embedded configuration as key = value lines. Release lists the data directory, the service, CDN
 * and storage endpoints, client and API credentials, diagnostics and analytics settings, and the
 * updater installer name. Debug is null and holds no text.
 */
namespace Sydenor.Backend.Settings
{
    internal static class AppConfigIni
    {
        public const string Release = @"
DataDir = data
ClientId = YOUR_CLIENT_ID
ClientSecret = YOUR_CLIENT_SECRET
SydenorApiUrl = https://api.app.example
BffApiUrl = https://ar-app-gateway.app.example
UGCApiGatewayUrl = https://routes-gateway.app.example
UGCCdnUrl = https://storage.googleapis.com/route-processing-pipeline-output-data-eu-prod
TranslationDataUrl = https://translations.app.example/ar-translations
MyWeb = https://my.app.example
CdnUrl = https://cdn.app.example
CheckSubscription = true
BacktraceToken = XXX
BacktraceTokenDev = XXX
SetSourcesTogether = true
DiagnosticsLevel = 0,
DatadogApiKey = YOUR_DATADOG_API_KEY
FirebaseMediaStorageBucket = gs://activity-media-prod
SnowplowEndpoint = collector.app.example
UpdaterInstallerFileName = SydenorRouteCreator_Installer.dmg
";

        public const string Debug = null;
    }
}
