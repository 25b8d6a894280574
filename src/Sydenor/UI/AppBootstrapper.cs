/*
 * Builds the application's single dependency container and points Caliburn.Micro's static IoC
 * hooks at it. It then registers services in dependency order, interleaved with the start-up steps
 * that need some of them at once. Configuration and logging are set up before any service is
 * resolved. Settings and platform methods are resolved and initialised before the network, auth,
 * analytics and project services are registered. Finally the video manager is initialised, and the
 * refresh manager is given the network checker, the OAuth token service and the feature flag
 * manager before it starts.
 */
using System.IO;
using System.Threading;
using ArApp.Bff.Client;
using Caliburn.Micro;
using Sydenor.Backend.AR;
using Sydenor.Backend.Auth;
using Sydenor.Backend.Auth.Analytics;
using Sydenor.Backend.Auth.AnalyticsNew;
using Sydenor.Backend.Auth.AuthService;
using Sydenor.Backend.Auth.OAuth2;
using Sydenor.Backend.Common.Cancellation;
using Sydenor.Backend.FeatureFlags;
using Sydenor.Backend.Http;
using Sydenor.Backend.Http.RequestManager;
using Sydenor.Backend.Jwt;
using Sydenor.Backend.Logging;
using Sydenor.Backend.Logging.Common;
using Sydenor.Backend.Logging.Metrics;
using Sydenor.Backend.Logging.Metrics.Common;
using Sydenor.Backend.NetworkChecking;
using Sydenor.Backend.NetworkChecking.Services;
using Sydenor.Backend.PlatformSpecific;
using Sydenor.Backend.Project;
using Sydenor.Backend.Project.Analytics;
using Sydenor.Backend.Project.Remote;
using Sydenor.Backend.Refreshing;
using Sydenor.Backend.Settings;
using Sydenor.Backend.Storage;
using Sydenor.Backend.Updater;
using Sydenor.Backend.User;
using Sydenor.Backend.Utils.DateTimeHelper;
using Sydenor.Backend.Video;
using Sydenor.UI.Analytics;
using SydenorLib.Analytics;
using SydenorLib.Common;
using SydenorLib.Configurations;
using SydenorLib.Utils;

namespace Sydenor.UI
{
    /// <summary>
    /// The composition root: configures the container behind <see cref="IoC"/> and runs the one-time start-up duties.
    /// </summary>
    public static class AppBootstrapper
    {
        public static void Init()
        {
            var container = new SimpleContainer();
            // IoC.Get resolves through these delegates, so they must be assigned before any
            // IoC.Get below.
            IoC.GetInstance = container.GetInstance;
            IoC.GetAllInstances = container.GetAllInstances;
            IoC.BuildUp = container.BuildUp;
            // Caliburn.Micro marshals work to the UI through the SynchronizationContext captured
            // here, which belongs to the thread calling Init.
            PlatformProvider.Current = new DefaultPlatformProvider(SynchronizationContext.Current);
            container.Singleton<IEventAggregator, EventAggregator>();

            container.Instance<IBuildConfig>(BuildConfig.GetInstance());
            // Must run before logging is configured, because the log directory is built from
            // AppConfig.DataDir.
            AppConfig.Load();
            LoggingConfigurator.Configure(Path.Combine(AppConfig.DataDir, "log"), BuildConfig.GetInstance().IsDebug);
            UtilsLog.Logger = new UtilsLogger();

            // StorageManager and MetricManager need each other: the storage gets a metric manager that records nothing.
            container.Instance<IStorageManager>(new StorageManager(new DummyMetricManager()));
            container.Singleton<ILoggingMetadataManager, LoggingMetadataManager>();
            container.Singleton<ILoggingManager, LoggingManager>();
            container.Singleton<IMetricManager, MetricManager>();
            container.Singleton<LargeFilesStorageManager>();

            container.Singleton<LogOnceManager>();
            container.Singleton<AppSettingsManager>();
            // Resolving the service here creates the singleton at once; later IoC.Get calls return
            // this same initialised instance.
            IoC.Get<AppSettingsManager>().Init();
            // Exactly one PlatformMethods implementation is registered, chosen by the running
            // operating system.
            if (Platform.IsMac)
            {
                container.Singleton<PlatformMethods, MacPlatformMethods>();
            }
            else
            {
                container.Singleton<PlatformMethods, WindowsPlatformMethods>();
            }
            IoC.Get<PlatformMethods>().Init();
            UpdateHelper.CheckAppVersionChanged();

            container.Singleton<ICurrentDateTimeProvider, CurrentDateTimeProvider>();
            container.Singleton<ICancellationTokenProvider, UserCancellationTokenProvider>();
            container.Singleton<IJwtTokenDataProvider, JwtTokenDataProvider>();
            container.Singleton<IHttpClientFactory, HttpClientFactory>();
            container.Singleton<IClientSecretContainer, AppConfigClientSecretContainer>();
            container.Singleton<IOauthTokenOperationDataFactory, OauthTokenOperationDataFactory>();

            container.Singleton<SydenorOAuthTokenService>();
            // Both interfaces forward to the one SydenorOAuthTokenService singleton, so the token
            // service and the token provider share a single instance.
            container.Handler<IOAuthTokenService>(c => c.GetInstance<SydenorOAuthTokenService>());
            container.Handler<IOAuthTokenProvider>(c => c.GetInstance<SydenorOAuthTokenService>());
            container.Singleton<SydenorUserTokenPersistService>();
            // Persisting and refreshing the user likewise resolve to the same
            // SydenorUserTokenPersistService instance.
            container.Handler<IUserPersistService>(c => c.GetInstance<SydenorUserTokenPersistService>());
            container.Handler<IUserRefreshService>(c => c.GetInstance<SydenorUserTokenPersistService>());
            container.Singleton<IAuthAdapter, SydenorAuthAdapter>();
            container.Singleton<HttpRequestManager>();

            container.Singleton<IApiCheckingService, HeadHttpRequestApiCheckingService>();
            container.Singleton<INetworkCheckingManager, NetworkCheckingManager>();
            container.Singleton<RefreshManager>();

            container.Singleton<IAnalyticEventManager, AnalyticEventManager>();
            container.Singleton<ILoginAnalyticsEventManager, LoginAnalyticsEventManager>();
            container.Singleton<IUiAnalyticsManager, UiAnalyticsManager>();
            container.Singleton<IProjectAnalyticsEventManager, ProjectAnalyticsEventManager>();
            container.Singleton<IBffClientLogger, BffClientLogger>();
            container.Singleton<IBffFeatureFlagClient, BffFeatureFlagClient>();
            container.Singleton<IFeatureFlagManager, FeatureFlagManager>();
            container.Singleton<VersionUpdateInfoDao>();
            container.Singleton<AppVersionManager>();
            // The constructor takes IOAuthTokenProvider and IJwtTokenDataProvider, both registered
            // above; as a singleton, every consumer shares its cached profile.
            container.Singleton<IUserProfileManager, UserProfileManager>();
            container.Singleton<ILoginManager, LoginManager>();
            container.Singleton<ProjectsManager>();
            container.Singleton<RemoteProjectsManager>();
            container.Singleton<RouteVideoManager>();
            container.Singleton<ARAssetsManager>();
            // RouteVideoManager is resolved only after every registration, so all of its
            // constructor dependencies are available; Init runs once here.
            IoC.Get<RouteVideoManager>().Init();

            var refreshManager = IoC.Get<RefreshManager>();
            refreshManager.Register(IoC.Get<INetworkCheckingManager>());
            // The casts require these services to implement IRefreshable as well; otherwise an
            // InvalidCastException is thrown during start-up.
            refreshManager.Register((IRefreshable)IoC.Get<IOAuthTokenService>());
            refreshManager.Register((IRefreshable)IoC.Get<IFeatureFlagManager>());
            // All registrations are made before Start is called.
            refreshManager.Start();
        }
    }
}
