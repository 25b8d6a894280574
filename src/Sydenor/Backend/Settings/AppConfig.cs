/*
 * Exposes application settings as static read-only properties that look up keys in one shared
 * ConfigParser on every access, so nothing is cached and a later Load or Clear changes what they
 * return. Load fills the parser in layers: a built-in key list, an encrypted Resources asset, an
 * ini file in the application data folder and, except on Android, one in streaming assets. Each
 * later layer overwrites keys set by earlier ones. Property names double as keys through nameof,
 * and several getters add build gates, fallbacks or implied debug flags on top of the raw values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using JetBrains.Annotations;
using NLog;
using Sydenor.Backend.FeatureFlags;
using SydenorLib.Common;
using SydenorLib.Configurations;
using SydenorLib.Logging;
using UnityEngine;

namespace Sydenor.Backend.Settings
{
    /// <summary>
    /// All Configurations comes from transform into Str<see cref="ConfigParser"/>
    /// </summary>
    public static class AppConfig
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        private static readonly ILogger AnalyticsLog = SydenorLogger.GetLogger("Analytics");

        /// <summary>
        /// Debug builds read a separate ini name, so the same folders can hold a debug override
        /// file and a release one side by side.
        /// </summary>
        private static readonly string SydenorIniFileName = BuildConfig.IsDebug ? "sydenor_debug.ini" : "sydenor.ini";
        private static readonly string FileName = Path.Combine(BuildConfig.ApplicationDataPath, SydenorIniFileName);
        /// <summary>
        /// Load parses this file after the application data file, so a key present in both takes
        /// this file's value.
        /// </summary>
        private static readonly string FileNameStreaming = Path.Combine(Application.streamingAssetsPath, SydenorIniFileName);


        /// <summary>
        /// ini file names loaded form Resources
        /// </summary>
        public const string SydenorIniResourcesFileName = "rouvyini";

        /// <summary>
        /// Fetched from GetInstance on every use; the static path fields above call it once, during
        /// type initialization.
        /// </summary>
        private static BuildConfig BuildConfig => global::SydenorLib.Configurations.BuildConfig.GetInstance();

        public static string FirebaseGoogleClientId =>
            ConfigParser.GetValue(nameof(FirebaseGoogleClientId));

        public static string FirebaseGoogleClientSecret =>
            ConfigParser.GetValue(nameof(FirebaseGoogleClientSecret));

        /// <summary>
        /// Combined with the application data path on each read, so the built-in value data
        /// resolves to a data subfolder there and an ini line such as DataDir = cache moves it to a
        /// cache subfolder. If no layer sets the key, for example after Clear, Path.Combine
        /// receives null and throws.
        /// </summary>
        public static string DataDir => Path.Combine(BuildConfig.ApplicationDataPath,
            ConfigParser.GetValue(nameof(DataDir)));

        public static string ClientId => ConfigParser.GetValue(nameof(ClientId));
        public static string ClientSecret => ConfigParser.GetValue(nameof(ClientSecret));

        /// <summary>
        /// Same path as DataDir; no separate key is read.
        /// </summary>
        public static string LargeDataDir =>
            DataDir;


        /// <summary>
        /// Each Uri property builds a new Uri per access, so a missing key throws
        /// ArgumentNullException and a malformed value throws UriFormatException in the caller.
        /// </summary>
        public static Uri UGCApiGatewayUrl => new Uri(ConfigParser.GetValue(nameof(UGCApiGatewayUrl)));

        public static Uri BffApiUrl => new Uri(ConfigParser.GetValue(nameof(BffApiUrl)));

        /// <summary>
        /// Mirrors BffApiUrl rather than reading a key of its own.
        /// </summary>
        public static Uri BffTykApiUrl => BffApiUrl;

        public static Uri AppControlCompAppHubUrl => new Uri(ConfigParser.GetValue(nameof(AppControlCompAppHubUrl)));

        public static Uri TranslationDataUrl => new Uri(ConfigParser.GetValue(nameof(TranslationDataUrl)));

        public static string CdnUrl => ConfigParser.GetValue(nameof(CdnUrl));
        public static string ForcedAssetBundlesUrl => ConfigParser.GetValue(nameof(ForcedAssetBundlesUrl));

        public static string MyWeb => ConfigParser.GetValue(nameof(MyWeb));

        public static Uri SydenorApiUrl => new Uri(ConfigParser.GetValue(nameof(SydenorApiUrl)));

        public static string GaUrl => ConfigParser.GetValue(nameof(GaUrl));

        /// <summary>
        /// Boolean properties are true only for 1 or a case-insensitive true; a missing key or any
        /// other text reads as false.
        /// </summary>
        public static bool CheckSubscription => ConfigParser.GetBoolValue(nameof(CheckSubscription));

        public static string UpdaterInstallerFileName => ConfigParser.GetValue(nameof(UpdaterInstallerFileName));

        /// <summary>
        /// The key gets a suffix from the build kind: editor or debug builds read
        /// BacktraceTokenDebug, dev builds read BacktraceTokenDev, and all others read the bare
        /// key. The built-in list defines only the bare and Dev keys, so the editor gets null
        /// unless a later layer adds the Debug key.
        /// </summary>
        public static string BacktraceToken => (SystemConfig.IsEditor || SystemConfig.IsDebugBuildMacro
            ? ConfigParser.GetValue($"{nameof(BacktraceToken)}Debug")
            : SystemConfig.IsDevBuildMacro
                ? ConfigParser.GetValue($"{nameof(BacktraceToken)}Dev")
                : ConfigParser.GetValue(nameof(BacktraceToken)));

        public static string UGCCdnUrl => ConfigParser.GetValue(nameof(UGCCdnUrl));

        public static string RecombeeDatabaseId => ConfigParser.GetValue(nameof(RecombeeDatabaseId));
        public static string RecombeePrivateToken => ConfigParser.GetValue(nameof(RecombeePrivateToken));

        public static string ZendeskUrl => ConfigParser.GetValue(nameof(ZendeskUrl));
        public static string ZendeskAppId => ConfigParser.GetValue(nameof(ZendeskAppId));
        public static string ZendeskClientId => ConfigParser.GetValue(nameof(ZendeskClientId));

        public static bool StorageNoCheckHash => ConfigParser.GetBoolValue(nameof(StorageNoCheckHash));

        public static bool StorageNiceJson => ConfigParser.GetBoolValue(nameof(StorageNiceJson));

        public static bool AlwaysRefreshFromApi => ConfigParser.GetBoolValue(nameof(AlwaysRefreshFromApi));

        public static bool AlwaysRefreshToken => ConfigParser.GetBoolValue(nameof(AlwaysRefreshToken));

        public static bool AlwaysSchedule => ConfigParser.GetBoolValue(nameof(AlwaysSchedule));

        public static bool ShowDebugBar => ConfigParser.GetBoolValue(nameof(ShowDebugBar));

        public static string SystemLang => ConfigParser.GetValue(nameof(SystemLang));

        public static bool ForceShowOnBoarding => ConfigParser.GetBoolValue(nameof(ForceShowOnBoarding));
        public static bool ForceShowMandatoryLoading => ConfigParser.GetBoolValue(nameof(ForceShowMandatoryLoading));


        public static bool DebugDeviceAdapter => ConfigParser.GetBoolValue(nameof(DebugDeviceAdapter));

        /// <summary>
        /// True if any of the three adapter flags is set, so DebugDeviceAdapter alone is enough.
        /// </summary>
        public static bool DebugAnyDeviceAdapter => DebugAntAdapter || DebugBleAdapter || DebugTgAdapter;

        public static bool DisableAntAdapter => ConfigParser.GetBoolValue(nameof(DisableAntAdapter));

        /// <summary>
        /// DebugDeviceAdapter switches on ANT, BLE and TG adapter debugging together; each can also
        /// be switched on by its own key.
        /// </summary>
        public static bool DebugAntAdapter => DebugDeviceAdapter || ConfigParser.GetBoolValue(nameof(DebugAntAdapter));

        public static bool DebugBleAll => ConfigParser.GetBoolValue(nameof(DebugBleAll));
        /// <summary>
        /// BLE adapter debugging follows DebugDeviceAdapter, DebugBleAll or its own key.
        /// DebugBleAll also turns on every per-component BLE flag below.
        /// </summary>
        public static bool DebugBleAdapter => DebugDeviceAdapter || DebugBleAll ||
                                              ConfigParser.GetBoolValue(nameof(DebugBleAdapter));

        public static bool DebugBleHwInterface => DebugBleAll || ConfigParser.GetBoolValue(nameof(DebugBleHwInterface));
        public static bool DebugBleDevice => DebugBleAll || ConfigParser.GetBoolValue(nameof(DebugBleDevice));
        public static bool DebugBleService => DebugBleAll || ConfigParser.GetBoolValue(nameof(DebugBleService));
        public static bool DebugBleCpService => DebugBleAll || ConfigParser.GetBoolValue(nameof(DebugBleCpService));

        public static bool DebugBleCscService => DebugBleAll || ConfigParser.GetBoolValue(nameof(DebugBleCscService));
        public static bool DebugBleFtms => DebugBleAll || ConfigParser.GetBoolValue(nameof(DebugBleFtms));

        public static bool DebugBleStages => DebugBleAll || ConfigParser.GetBoolValue(nameof(DebugBleStages));
        public static bool DebugBleTacx => DebugBleAll || ConfigParser.GetBoolValue(nameof(DebugBleTacx));

        public static bool DebugBleWahoo => DebugBleAll || ConfigParser.GetBoolValue(nameof(DebugBleWahoo));
        public static bool DebugBleWattbike => DebugBleAll || ConfigParser.GetBoolValue(nameof(DebugBleWattbike));

        public static bool DisableBleAdapter => ConfigParser.GetBoolValue(nameof(DisableBleAdapter));

        public static bool DebugTgAdapter => DebugDeviceAdapter || ConfigParser.GetBoolValue(nameof(DebugTgAdapter));

        public static bool DisableTgAdapter => ConfigParser.GetBoolValue(nameof(DisableTgAdapter));

        public static bool UseTgSimulatorRun => ConfigParser.GetBoolValue(nameof(UseTgSimulatorRun));
        /// <summary>
        /// Priority lists are returned as raw ini text; no splitting or validation happens here.
        /// </summary>
        public static string BleBikeControllablePriorities =>
            ConfigParser.GetValue(nameof(BleBikeControllablePriorities));
        public static string BleBikePowerPriorities => ConfigParser.GetValue(nameof(BleBikePowerPriorities));
        public static string BleBikeCadencePriorities => ConfigParser.GetValue(nameof(BleBikeCadencePriorities));
        public static string BleBikeSpeedPriorities => ConfigParser.GetValue(nameof(BleBikeSpeedPriorities));
        public static string BleHeartRatePriorities => ConfigParser.GetValue(nameof(BleHeartRatePriorities));
        public static string BleRunControllablePriorities =>
            ConfigParser.GetValue(nameof(BleRunControllablePriorities));
        public static string BleRunPowerPriorities => ConfigParser.GetValue(nameof(BleRunPowerPriorities));
        public static string BleRunCadencePriorities => ConfigParser.GetValue(nameof(BleRunCadencePriorities));
        public static string BleRunSpeedPriorities => ConfigParser.GetValue(nameof(BleRunSpeedPriorities));

        public static bool SetSourcesTogether => ConfigParser.GetBoolValue(nameof(SetSourcesTogether));

        public static bool DebugWebRequestManagerOperations =>
            ConfigParser.GetBoolValue(nameof(DebugWebRequestManagerOperations));

        public static bool DebugFirebase => ConfigParser.GetBoolValue(nameof(DebugFirebase));

        public static bool DebugUserAuth => ConfigParser.GetBoolValue(nameof(DebugUserAuth));

        public static bool DebugMpCommon => ConfigParser.GetBoolValue(nameof(DebugMpCommon));

        /// <summary>
        /// Gated on BuildConfig.IsDebug, so other builds get null even when an ini file sets the
        /// key. The other IsDebug-gated properties below likewise yield null, false or NaN there.
        /// </summary>
        public static string DebugMpEndpoint => BuildConfig.IsDebug ? ConfigParser.GetValue(nameof(DebugMpEndpoint)) : null;

        public static bool DebugNetworkController => ConfigParser.GetBoolValue(nameof(DebugNetworkController));

        public static bool DebugSignalR => ConfigParser.GetBoolValue(nameof(DebugSignalR));

        public static bool DebugApiOperation => ConfigParser.GetBoolValue(nameof(DebugApiOperation));

        public static bool DebugNetworkChecking => ConfigParser.GetBoolValue(nameof(DebugNetworkChecking));

        public static bool DebugCaching => ConfigParser.GetBoolValue(nameof(DebugCaching));

        public static bool DebugAvatar => ConfigParser.GetBoolValue(nameof(DebugAvatar));

        /// <summary>
        /// Parsed as int and then widened, so a value beyond int range fails to parse and gives 0,
        /// just like a missing key.
        /// </summary>
        public static long AvatarAssetsTotalSize => ConfigParser.GetIntValue(nameof(AvatarAssetsTotalSize), 0);

        public static bool DebugVideoPlayer => ConfigParser.GetBoolValue(nameof(DebugVideoPlayer));

        /// <summary>
        /// Outside debug builds this is null. In debug builds it is null when the key is absent;
        /// otherwise each listed name maps to its flag or to FeatureFlag.Unknown, and duplicates
        /// collapse.
        /// </summary>
        public static SortedSet<FeatureFlag> FeatureFlags => BuildConfig.IsDebug
            ? ConfigParser.GetSortedSet(nameof(FeatureFlags), FeatureFlag.Unknown)
            : null;

        /// <summary>
        /// In debug builds a FakeCurrentVersion value replaces the Unity application version;
        /// otherwise Application.version is used.
        /// </summary>
        public static string Version => FakeCurrentVersion ?? Application.version;
        public static string FakeCurrentVersion =>
            BuildConfig.IsDebug ? ConfigParser.GetValue(nameof(FakeCurrentVersion)) : null;
        public static string FakeLastRunVersion =>
            BuildConfig.IsDebug ? ConfigParser.GetValue(nameof(FakeLastRunVersion)) : null;
        public static int EditorFps => ConfigParser.GetIntValue(nameof(EditorFps), 0);
        /// <summary>
        /// True only when all three hold: a debug build, running in the editor, and the key is set.
        /// </summary>
        public static bool SimulateInAppStore => BuildConfig.IsDebug && BuildConfig.IsEditor
                                                 && ConfigParser.GetBoolValue(nameof(SimulateInAppStore));

        /// <summary>
        /// NaN means not set. It is returned outside debug builds and when the key is absent or
        /// unparseable.
        /// </summary>
        public static double ExperienceCoefficient =>
            BuildConfig.IsDebug ? ConfigParser.GetDoubleValue(nameof(ExperienceCoefficient), double.NaN) : double.NaN;

        public static bool LiveSegmentsFake => BuildConfig.IsDebug && ConfigParser.GetBoolValue(nameof(LiveSegmentsFake));
        public static bool LiveSegmentsDevMode =>
            BuildConfig.IsDebug && ConfigParser.GetBoolValue(nameof(LiveSegmentsDevMode));
        public static bool TrialChallengeDevMode => ConfigParser.GetBoolValue(nameof(TrialChallengeDevMode));

        public static int MonitoringAppFramesPerSecond => ConfigParser.GetIntValue(nameof(MonitoringAppFramesPerSecond), 0);
        public static int MonitoringVideoFramesIgnoreGap => ConfigParser.GetIntValue(nameof(MonitoringVideoFramesIgnoreGap), 0);

        /// <summary>
        /// Uses the same suffix selection as BacktraceToken (Debug, Dev or none). Each branch falls
        /// back to 0, and the built-in value 0, still parses thanks to GetIntValue's comma
        /// trimming.
        /// </summary>
        public static int DiagnosticsLevel => (SystemConfig.IsEditor || SystemConfig.IsDebugBuildMacro
            ? ConfigParser.GetIntValue(nameof(DiagnosticsLevel) + "Debug", 0)
            : SystemConfig.IsDevBuildMacro
                ? ConfigParser.GetIntValue(nameof(DiagnosticsLevel) + "Dev", 0)
                : ConfigParser.GetIntValue(nameof(DiagnosticsLevel), 0));

        public static string DatadogApiKey => ConfigParser.GetValue(nameof(DatadogApiKey));
        /// <summary>Datadog site or a base URL ("http://127.0.0.1:5080"); unset, DataDogTarget's default "datadoghq.eu".</summary>
        public static string DatadogHost => ConfigParser.GetValue(nameof(DatadogHost), "datadoghq.eu");
        public static bool LogHttpRequests => BuildConfig.IsDebug && ConfigParser.GetBoolValue(nameof(LogHttpRequests));
        /// <summary>
        /// The enum name is matched case-insensitively; a missing or unrecognised value gives null
        /// rather than a default platform.
        /// </summary>
        public static PlatformType? EditorPlatformType => ConfigParser.GetEnum<PlatformType>(nameof(EditorPlatformType), default(PlatformType?));

        public static bool ForceSimulatorEnabledOnStartUp =>
            BuildConfig.IsDebug && ConfigParser.GetBoolValue(nameof(ForceSimulatorEnabledOnStartUp));

        /// <summary>
        /// Constant; not read from configuration.
        /// </summary>
        public static bool CanUseExternalBrowser => true;

        /// <summary>
        /// The caller supplies its own fallback, which is used when the key is missing or not an
        /// integer.
        /// </summary>
        public static int NumberOfApiCheckingAttempts(int defaultValue) => ConfigParser.GetIntValue(nameof(NumberOfApiCheckingAttempts), defaultValue);
        public static int NetworkReachabilityCheckingInterval(int defaultValue) => ConfigParser.GetIntValue(nameof(NetworkReachabilityCheckingInterval), defaultValue);
        public static int ApiCheckingInterval(int defaultValue) => ConfigParser.GetIntValue(nameof(ApiCheckingInterval), defaultValue);

        /// <summary>
        /// Resolution follows standard relative-URI rules. With a base path of /assets, a relative
        /// value b.png replaces the last segment and gives /b.png; with /assets/ it gives
        /// /assets/b.png. An absolute relativeUrl replaces the base entirely.
        /// </summary>
        public static Uri ResolveCdnUri(string relativeUrl)
        {
            return new Uri(new Uri(CdnUrl), relativeUrl!);
        }

        public static string SnowplowEndpoint => ConfigParser.GetValue(nameof(SnowplowEndpoint));

        /// <summary>
        /// The single parser behind every property. It starts empty, so properties return their
        /// fallbacks, or throw for Uri and DataDir, until Load runs.
        /// </summary>
        private static readonly ConfigParser ConfigParser = new ConfigParser();


        /// <summary>
        /// Does not clear first. Calling Load again reapplies each layer over the current values,
        /// so a key removed from a file keeps its earlier value until Clear.
        /// </summary>
        public static void Load()
        {
            //from code
            ConfigParser.ParseString(@"
DataDir = data
ClientId = YOUR_CLIENT_ID
ClientSecret = YOUR_CLIENT_SECRET
SydenorApiUrl = https://api.app-backend.example
BffApiUrl = https://gateway.app-backend.example
UGCApiGatewayUrl = https://routes.app-backend.example
UGCCdnUrl = https://storage.googleapis.com/route-processing-pipeline-output-data-eu-prod
TranslationDataUrl=https://translations.app-backend.example/ar-translations
MyWeb = https://my.app-backend.example
CdnUrl = https://cdn.app-backend.example
CheckSubscription = true
BacktraceToken = YOUR_BACKTRACE_TOKEN
BacktraceTokenDev = YOUR_BACKTRACE_TOKEN_DEV
SetSourcesTogether = true
DiagnosticsLevel = 0,
DatadogApiKey = YOUR_DATADOG_API_KEY
FirebaseMediaStorageBucket = gs://activity-media-prod
SnowplowEndpoint = collector.app-backend.example
UpdaterInstallerFileName = SydenorRouteCreator_Installer.dmg
", "Release");
            //load resources file 
            ConfigParser.ParseResourceFile(SydenorIniResourcesFileName, "ReleaseResource", true);
            ConfigParser.ParseString(null, "Debug");
            // The application data ini overrides both built-in layers; if the file does not exist,
            // it is skipped without a log entry.
            ConfigParser.ParseFile(FileName);
            // On Android the streaming assets file is not read, so the application data ini is the
            // last layer.
            if (!Platform.IsAndroid)
                ConfigParser.ParseFile(FileNameStreaming);

            // Reading DataDir here throws if no layer defined it, so a missing base configuration
            // surfaces during Load.
            Log.Info("Config loaded Data dir: {DataDir}, Large Data dir: {LargeDataDir}", DataDir, LargeDataDir);
            // Version here already reflects a debug FakeCurrentVersion, if one is set.
            AnalyticsLog.Info("Config loaded, version:{Version}, debugEnabled: {IsDebugEnabled}", Version, AnalyticsLog.IsDebugEnabled);
        }

        internal static void LoadForTests(string str)
        {
            // Runs the full layering first, so the test string, parsed last, overrides any key
            // from the real sources.
            Load();
            ConfigParser.ParseString(str, "Tests");
        }

        internal static void Clear()
        {
            // Removes every key; properties then fall back until Load or LoadForTests refills the
            // parser.
            ConfigParser.Clear();
        }
    }
}
