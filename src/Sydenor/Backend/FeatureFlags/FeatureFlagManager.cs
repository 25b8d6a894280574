/*
 * Serves typed feature flag values from an in-memory cache filled through the backend client. When
 * the app config forces a set of flags, it answers bool reads from that set alone and skips the
 * backend entirely. InitAsync adds a user context to the fixed device and environment contexts,
 * loads every flag and arms an hourly reload scheduler that RefreshAsync drives. Pushed
 * FeatureFlagUpdateReceivedMessage notifications are debounced and then refreshed one flag at a
 * time. Changes found by reloads or single refreshes are published as FeatureFlagChangedMessage,
 * and OnUserLogout drops the user context and cache so reads fall back to defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ArApp.Bff.Client;
using ArApp.Bff.Model.Requests;
using Caliburn.Micro;
using JetBrains.Annotations;
using NLog;
using Sydenor.Backend.Common.Cancellation;
using Sydenor.Backend.FeatureFlags.Messages;
using Sydenor.Backend.Refreshing;
using Sydenor.Backend.Settings;
using Sydenor.Backend.User.Model;
using Sydenor.Backend.Utils;
using SydenorLib.Common;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;
using SydenorLib.Configurations;
using SydenorLib.Logging;
using UnityEngine;

namespace Sydenor.Backend.FeatureFlags
{
    /// <summary>
    /// Every publish goes through messenger?., so with a null messenger values still load but no
    /// messages go out.
    /// </summary>
    [UsedImplicitly]
    public class FeatureFlagManager : EventAggregatorSubscriber, IFeatureFlagManager, IRefreshable, IHandle<FeatureFlagUpdateReceivedMessage>
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();
        /// <summary>
        /// TotalSeconds gives 3600, the interval passed to the clock scheduler.
        /// </summary>
        private static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(1);

        private readonly IBffFeatureFlagClient ffClient;
        private readonly ICancellationTokenProvider cancellationTokenProvider;
        /// <summary>
        /// Sent with every backend request; InitAsync adds a user entry and OnUserLogout removes
        /// it.
        /// </summary>
        private readonly List<FeatureFlagContext> contexts;
        private readonly TimeSpan notificationUpdateDelay = TimeSpan.FromSeconds(1);

        // Cache to memorize current flag values
        private readonly Dictionary<FeatureFlagBff, Model.FeatureFlagDetail> flagsCache = new();
        private readonly SchedulePolicyAsync refreshScheduler;
        /// <summary>
        /// Non-null means forced mode: membership in this set is the bool value, other reads get
        /// their default, and no backend call is made.
        /// </summary>
        private readonly SortedSet<FeatureFlag> appConfigFlags;

        /// <summary>
        /// Source of the debounce wait in progress; each new pushed update cancels it and installs
        /// a fresh one.
        /// </summary>
        private CancellationTokenSource delayCancellationToken;
        private readonly HashSet<string> pendingFlagUpdates = new();

        private bool IsInitialized { get; set; }

        private bool IsFromAppConfig => appConfigFlags != null;

        /// <summary>
        /// Only the client and token provider are null-checked; buildConfig is read once to pick
        /// the environment key, dev for debug builds and prod otherwise.
        /// </summary>
        public FeatureFlagManager(IBffFeatureFlagClient bffFeatureFlagClient, IBuildConfig buildConfig, ICancellationTokenProvider cancellationTokenProvider) : base(null, true)
        {
            ffClient = bffFeatureFlagClient ?? throw new ArgumentNullException(nameof(bffFeatureFlagClient));
            this.cancellationTokenProvider = cancellationTokenProvider ?? throw new ArgumentNullException(nameof(cancellationTokenProvider));
            appConfigFlags = AppConfig.FeatureFlags;

            // Device attributes come from Unity's SystemInfo; a null GPU vendor is replaced by
            // "na".
            contexts = new List<FeatureFlagContext>
            {
                new()
                {
                    Kind = "device",
                    Key = SystemInfo.deviceUniqueIdentifier,
                    Attributes = new Dictionary<string, string>
                    {
                        { "platform", GetPlatform() },
                        { "os", SystemInfo.operatingSystem },
                        { "cpu", SystemInfo.processorType },
                        { "gpuVendor", SystemInfo.graphicsDeviceVendor ?? "na" },
                        { "gpu", SystemInfo.graphicsDeviceName }
                    }
                },
                new()
                {
                    Kind = "environment",
                    Key = buildConfig.IsDebug ? "dev" : "prod",
                    Attributes = new Dictionary<string, string>
                    {
                        { "version", AppConfig.Version }
                    }
                }
            };

            refreshScheduler = SchedulePolicyFactory.ClockSchedulePolicyAsync((int) RefreshInterval.TotalSeconds, RefreshFlagsAsync);
            // Stays in its not-run state until InitAsync completes a load and calls
            // ScheduleNextRun; logout puts it back here.
            refreshScheduler.ScheduleNotRun();

            if (IsFromAppConfig)
            {
                Log.Info("[FF] Feature flags are forced by app config: {FeatureFlags}", appConfigFlags);
            }
        }

        /// <summary>
        /// Failures, including cancellation of ct, are logged and swallowed and leave IsInitialized
        /// unchanged, so a failed first call keeps every read on its default.
        /// </summary>
        public async Task InitAsync(IUserProfile userProfile, CancellationToken ct = default)
        {
            if (userProfile == null)
            {
                throw new ArgumentNullException(nameof(userProfile));
            }

            Log.Info("[FF] Attempt to initialize feature flag manager.");

            if (IsFromAppConfig)
            {
                IsInitialized = true;
                messenger?.PublishOnCurrentThread(new FeatureFlagManagerInitializedMessage());
                return;
            }

            try
            {
                // Removing first keeps exactly one user context when InitAsync runs again for
                // another profile.
                contexts.RemoveAll(c => c.Kind == "user");
                contexts.Add(new FeatureFlagContext
                {
                    Kind = "user",
                    Key = userProfile.FirebaseUid,
                    Attributes = new Dictionary<string, string>
                    {
                        { "email", userProfile.Email },
                        { "username", userProfile.Username },
                        { "countryCode", userProfile.CountryCode },
                        { "languageCode", userProfile.LanguageCode }
                    }
                });

                // The initial load publishes no FeatureFlagChangedMessage; only scheduled reloads
                // do.
                await LoadAllFlagsAsync(false, ct).ConfigureAwait(false);

                IsInitialized = true;
                // Armed only after a successful load, so a failed init never starts periodic
                // reloads.
                refreshScheduler.ScheduleNextRun(-1);
                messenger?.PublishOnCurrentThread(new FeatureFlagManagerInitializedMessage());
            }
            catch (Exception e)
            {
                Log.Error(e, "[FF] Failed to initialize FF manager!");
            }
        }

        #region IFeatureFlagManager

        public bool GetBool(FeatureFlag flag, bool defaultValue = false) => Get(flag, defaultValue);

        public int GetInt(FeatureFlag flag, int defaultValue = 0) => Get(flag, defaultValue);

        public float GetFloat(FeatureFlag flag, float defaultValue = 0) => Get(flag, defaultValue);

        public string GetString(FeatureFlag flag, string defaultValue = null) => Get(flag, defaultValue);

        /// <summary>
        /// Json flags are cached as strings by GetJsonValue, so this reads the string and
        /// deserializes it; null, empty or undeserializable text yields defaultValue, the last with
        /// an error log.
        /// </summary>
        public T GetJson<T>(FeatureFlag flag, T defaultValue = default)
        {
            var json = GetString(flag);
            if (string.IsNullOrEmpty(json))
            {
                return defaultValue;
            }

            try
            {
                return JsonUtils.ToObject<T>(json);
            }
            catch (Exception e)
            {
                Log.Error(e, "[FF] Failed to deserialize JSON flag [Flag: {FlagKey}, JSON: {Json}]", flag, json);
                return defaultValue;
            }
        }

        #endregion

        #region IRefreshable

        /// <summary>
        /// Does nothing in forced mode or before InitAsync succeeds; otherwise the scheduler runs a
        /// full reload if one is due, under the user operation token.
        /// </summary>
        async Task IRefreshable.RefreshAsync()
        {
            if (IsFromAppConfig || !IsInitialized)
            {
                return;
            }
            
            await refreshScheduler.RunIfScheduled(cancellationTokenProvider.GetUserOperationToken()).ConfigureAwait(false);
        }

        #endregion
        
        /// <summary>
        /// Device and environment contexts remain; until InitAsync runs again, reads return
        /// defaults and pushed updates refresh nothing.
        /// </summary>
        public void OnUserLogout()
        {
            try
            {
                refreshScheduler.ScheduleNotRun();
                contexts.RemoveAll(c => c.Kind == "user");
                flagsCache.Clear();
                IsInitialized = false;
            }
            catch (Exception e)
            {
                Log.Error(e, "[FF] Failed to remove user context!");
            }
        }

        #region Private Methods

        private T Get<T>(FeatureFlag flag, T defaultValue = default)
        {
            if (IsFromAppConfig)
            {
                // Forced mode answers only bool reads, true when the flag is in the configured
                // set; int, float, string and JSON reads get defaultValue.
                return typeof(T) == typeof(bool) ? (T)(object)appConfigFlags.Contains(flag) : defaultValue;
            }

            var bffFlag = flag.ToFlag();
            // Before InitAsync succeeds, or after logout, every read logs a warning and returns
            // defaultValue.
            if (!IsInitialized)
            {
                Log.Warn("[FF] Feature flag client is not initialized, returning default [Flag: {FlagKey}, Def: {DefaultValue}]", bffFlag.Flag, defaultValue);
                return defaultValue;
            }

            // The cache is keyed by FeatureFlagBff descriptors and looked up with the one ToFlag
            // builds now; a miss leaves flagValue null.
            flagsCache.TryGetValue(bffFlag, out var flagValue);
            // Flags the backend marks as in an experiment trigger a background single-flag
            // evaluation on each read, but the value returned still comes from the cache.
            if (flagValue?.InExperiment == true)
            {
                FetchAndForget(bffFlag);
            }
            
            // The match needs the exact boxed type: a Float flag cached as a boxed float and read
            // through GetInt returns defaultValue, not a truncated number.
            return flagValue?.Value is T value ? value : defaultValue;
        }

        /// <summary>
        /// Requests every enum flag except Unknown in one call with the current contexts and
        /// rewrites the cache entry of each flag in the response; flags missing from it keep their
        /// old entry.
        /// </summary>
        private async Task LoadAllFlagsAsync(bool publishChanges, CancellationToken ct)
        {
            var allFlags = Enum.GetValues(typeof(FeatureFlag)).Cast<FeatureFlag>().Where(f => f != FeatureFlag.Unknown).Select(f => f.ToFlag()).ToList();
            var allFlagsDto = await ffClient
                .GetAllDetails(contexts, allFlags.Select(f=> f.Flag).ToList(), ct)
                .ConfigureAwait(false);

            // A null response becomes an empty dictionary and leaves the cache untouched;
            // duplicate keys in a response make ToDictionary throw and abort the whole load.
            var flagsDict = allFlagsDto?.ToDictionary(f => f.Flag, f => f) ?? new Dictionary<string, ArApp.Bff.Model.Response.FeatureFlagDetailContractData>();
            foreach (var flag in allFlags)
            {
                if (!flagsDict.TryGetValue(flag.Flag, out var flagDto))
                {
                    continue;
                }

                // A parse failure is logged and skips only this flag; the rest of the response
                // still loads.
                try
                {
                    var newValue = ParseValue(flag, flagDto.Value);
                    flagsCache.TryGetValue(flag, out var val);
                    var oldValue = val?.Value;
                    flagsCache[flag] = new Model.FeatureFlagDetail(newValue, flagDto.InExperiment);
                    // Equals compares boxed values by value, so reloading 5 over a cached 5
                    // publishes nothing, while a first-seen flag has old value null and counts as
                    // changed.
                    if (publishChanges && !Equals(oldValue, newValue))
                    {
                        messenger?.PublishOnCurrentThread(new FeatureFlagChangedMessage(flag.Flag, oldValue, newValue));
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e, "[FF] Failed to parse feature flag [Flag: {FlagKey}, Type: {FlagType}, Value: {FlagValue}]", flag.Flag, flag.Type, flagDto.Value);
                }
            }

            if (Log.IsInfoEnabled)
            {
                Log.Info("[FF] Feature flags loaded: {FeatureFlags}", string.Join(", ", flagsCache.Select(kvp => $"{kvp.Key.Flag}={kvp.Value.Value}")));
            }
        }

        /// <summary>
        /// Cancellation reports a failed run to the scheduler without logging; other errors log a
        /// warning and also fail the run.
        /// </summary>
        private async Task<ScheduledActionResult> RefreshFlagsAsync(CancellationToken ct)
        {
            try
            {
                await LoadAllFlagsAsync(true, ct).ConfigureAwait(false);
                return ScheduledActionResultFactory.Successful;
            }
            catch (OperationCanceledException)
            {
                return ScheduledActionResultFactory.Failed;
            }
            catch (Exception e)
            {
                Log.Warn(e, "[FF] Refreshing feature flags failed [Message: {Message}]", e.Message);
                return ScheduledActionResultFactory.Failed;
            }
        }

        /// <summary>
        /// The raw value must be a JsonElement; anything else fails the cast and lands in
        /// LoadAllFlagsAsync's per-flag catch. Floats are read as double and narrowed, and unlisted
        /// types throw.
        /// </summary>
        private static object ParseValue(FeatureFlagBff flag, object value)
        {
            return flag.Type switch
            {
                FeatureFlagType.Bool => ((JsonElement)value).GetBoolean(),
                FeatureFlagType.Int => ((JsonElement)value).GetInt32(),
                FeatureFlagType.Float => (float)((JsonElement)value).GetDouble(),
                FeatureFlagType.String => ((JsonElement)value).GetString(),
                FeatureFlagType.Json => GetJsonValue((JsonElement)value),
                _ => throw new ArgumentOutOfRangeException(nameof(flag))
            };
        }

        /// <summary>
        /// Only keys already in the cache are refreshed; unknown keys return without a log.
        /// </summary>
        private async Task TryRefreshFlag(string flag, CancellationToken ct)
        {
            if (!IsInitialized)
            {
                Log.Warn("[FF] Feature flag client is not initialized, cannot refresh [Flag: {FlagKey}]", flag);
                return;
            }
            
            var bffFlag = flagsCache.Keys.FirstOrDefault(f => f.Flag == flag);
            if (bffFlag == null)
            {
                return;
            }

            if (!flagsCache.TryGetValue(bffFlag, out var cachedFlag) || cachedFlag == null)
            {
                Log.Warn("[FF] Feature flag not found in cache, cannot refresh [Flag: {FlagKey}]", flag);
                return;
            }
            
            var oldValue = cachedFlag.Value;
            var freshValue = await FetchAsync(bffFlag, ct).ConfigureAwait(false);
            if (Equals(oldValue, freshValue))
            {
                return;
            }
            
            // Updates the cached detail in place, keeping its InExperiment value, then publishes
            // the old and new values.
            flagsCache[bffFlag].Value = freshValue;
            messenger?.PublishOnCurrentThread(new FeatureFlagChangedMessage(bffFlag.Flag, oldValue, freshValue));
        }

        /// <summary>
        /// Passes the type's default to the client; Json flags throw NotSupportedException, which
        /// ends in the catch blocks of HandleFlagUpdateWithDelay or FetchAndForget.
        /// </summary>
        private async Task<object> FetchAsync(FeatureFlagBff bffFlag, CancellationToken ct = default) => bffFlag.Type switch
        {
            FeatureFlagType.Bool => await ffClient.Get(bffFlag, contexts, false, ct).ConfigureAwait(false),
            FeatureFlagType.Int => await ffClient.Get(bffFlag, contexts, 0, ct).ConfigureAwait(false),
            FeatureFlagType.Float => await ffClient.Get(bffFlag, contexts, 0f, ct).ConfigureAwait(false),
            FeatureFlagType.String => await ffClient.Get(bffFlag, contexts, (string)null, ct).ConfigureAwait(false),
            _ => throw new NotSupportedException($"Single flag fetch is not supported for type {bffFlag.Type} [Flag: {bffFlag.Flag}]")
        };
        
        /// <summary>
        /// Runs on the thread pool without a cancellation token and discards the result; failures
        /// only log a warning.
        /// </summary>
        private void FetchAndForget(FeatureFlagBff bffFlag)
        {
            Task.Run(async () =>
            {
                try
                {
                    await FetchAsync(bffFlag).ConfigureAwait(false);
                }
                catch (Exception e)
                {
                    Log.Warn(e, "[FF] Experiment evaluation failed [Flag: {FlagKey}]", bffFlag.Flag);
                }
            });
        }

        /// <summary>
        /// A JSON string yields its unquoted text, any other kind its raw JSON: "abc" gives abc,
        /// while {"a":1} stays {"a":1}.
        /// </summary>
        private static string GetJsonValue(JsonElement element)
        {
            return element.ValueKind == JsonValueKind.String ? element.GetString() : element.GetRawText();
        }
        
        /// <summary>
        /// Windows and macOS, player or editor, map to win and osx; every other platform reports
        /// unknown.
        /// </summary>
        private static string GetPlatform()
        {
            return Platform.RuntimePlatform switch
            {
                RuntimePlatform.WindowsPlayer => "win",
                RuntimePlatform.WindowsEditor => "win",
                RuntimePlatform.OSXEditor => "osx",
                RuntimePlatform.OSXPlayer => "osx",
                _ => "unknown"
            };
        }
        
        private void DisposeCancellationToken()
        {
            delayCancellationToken?.Dispose();
            delayCancellationToken = null;
        }

        /// <summary>
        /// Debounces pushed updates: each call adds its key to the pending set and restarts the
        /// one-second wait, and only the call whose wait completes refreshes the accumulated keys.
        /// Example: updates for A at 0 s and B at 0.5 s cancel the first wait, and the second call
        /// refreshes A and B at 1.5 s.
        /// </summary>
        private async Task HandleFlagUpdateWithDelay(string flag)
        {
            try
            {
                lock (pendingFlagUpdates)
                {
                    pendingFlagUpdates.Add(flag);
                }

                // Cancelling makes the earlier call's Task.Delay throw OperationCanceledException,
                // which it swallows, leaving its keys pending for this call.
                if (delayCancellationToken != null)
                {
                    delayCancellationToken.Cancel();
                    DisposeCancellationToken();
                }
                
                delayCancellationToken = new CancellationTokenSource();
                var delayCancellationTokenRef = delayCancellationToken;
                var delayToken = delayCancellationTokenRef.Token;
                try
                {
                    await Task.Delay(notificationUpdateDelay, delayToken).ConfigureAwait(false);
                    string[] flagsToRefresh;
                    lock (pendingFlagUpdates)
                    {
                        flagsToRefresh = pendingFlagUpdates.ToArray();
                    }

                    foreach (var pendingFlag in flagsToRefresh)
                    {
                        await TryRefreshFlag(pendingFlag, delayToken).ConfigureAwait(false);
                        lock (pendingFlagUpdates)
                        {
                            // A key is removed only if this pass was not cancelled, so keys a
                            // newer call took over stay pending for it.
                            if (!delayToken.IsCancellationRequested)
                            {
                                pendingFlagUpdates.Remove(pendingFlag);
                            }
                        }
                    }
                }
                catch (Exception e) when (e is OperationCanceledException)
                {
                }
                catch (Exception e) when (e is ArApp.Bff.Client.Model.Exceptions.BffApiErrorException error && error.Error != null)
                {
                    // BFF errors with a payload log its code and message; other BFF API errors log
                    // the base exception and status code below.
                    Log.Warn("[FF] Error while trying to update FF value [Code: {Code}, Message: {Message}]", error.Error.Code, error.Error.Message);
                }
                catch (Exception e) when (e is ArApp.Bff.Client.Model.Exceptions.BffApiException apiException)
                {
                    var inner = apiException.GetBaseException();
                    Log.Warn(inner, "[FF] Error while trying to update FF value [Code: {Code}]", apiException.StatusCode);
                }
                catch (Exception e)
                {
                    Log.Error(e, "[FF] Error while trying to update FF value [Message: {Message}]", e.Message);
                }
                finally
                {
                    // The local copy shows whether a newer call replaced the field; if so, that
                    // call already disposed this source and now owns the field.
                    if (delayCancellationTokenRef == delayCancellationToken)
                    {
                        DisposeCancellationToken();
                    }
                }
            }
            catch (Exception e)
            {
                // Catches anything thrown outside the inner try, because Handle discards the
                // returned task and nothing else would observe the error.
                Log.Warn(e, "[FF] Unhandled error during update FF value [Message: {Message}]", e.Message);
            }
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Disposes any debounce source still waiting after the base cleanup.
        /// </summary>
        protected override void DoDisposeManaged()
        {
            base.DoDisposeManaged();
            DisposeCancellationToken();
        }

        #endregion

        #region IHandle implementation

        /// <summary>
        /// Ignored in forced mode and for null or empty keys; otherwise starts the debounce without
        /// awaiting, so Handle returns at once.
        /// </summary>
        void IHandle<FeatureFlagUpdateReceivedMessage>.Handle(FeatureFlagUpdateReceivedMessage message)
        {
            if (message == null || string.IsNullOrEmpty(message.FlagKey) || IsFromAppConfig)
            {
                return;
            }

            _ = HandleFlagUpdateWithDelay(message.FlagKey);
        }

        #endregion
    }
}
