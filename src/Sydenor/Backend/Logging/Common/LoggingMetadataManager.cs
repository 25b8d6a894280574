/*
 * Keeps a thread-safe set of diagnostic tags describing the build, the device and the current
 * screen, and publishes them to NLog's GlobalDiagnosticsContext as one "sydenor_tags" string of
 * comma-joined key:value pairs. The constructor fills the fixed tags and publishes once. SetScreen
 * and FinishActivity change tags, raise BeforeTagsChanged, then republish. RegisterUser and
 * UnregisterUser set or clear a separate "sydenor_user" JSON entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using NLog;
using Sydenor.Backend.Logging.Datadog.V2.Model;
using Sydenor.Backend.Settings;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;
using SydenorLib.Common;
using SydenorLib.Configurations;
using UnityEngine;

namespace Sydenor.Backend.Logging.Common
{
    [UsedImplicitly]
    public class LoggingMetadataManager : ILoggingMetadataManager
    {
        /// <summary>
        /// Substituted when the GPU vendor is null, so a null vendor with device "X" gives "na.x"
        /// after cleaning.
        /// </summary>
        private const string NaTagValue = "na";
        private const string SpaceReplaceValue = "-";
        private const string ReplaceValue = " ";
        private const string TagsJoinChar = ",";
        /// <summary>
        /// Also serves as the tag key under which SetScreen stores its value.
        /// </summary>
        private const string ScreenTagValueExcludeScreen = "screen";
        private const string ScreenTagValueExcludeDesktop = "desktop";
        private const string ScreenTagValueExcludeMobile = "mobile";

        private readonly IBuildConfig buildConfig;
        /// <summary>
        /// Empty values stay in the map but are filtered out of GetCurrentTagsEnum and the
        /// published string; GetTags still returns them.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> tags;

        public event EventHandler BeforeTagsChanged;

        public LoggingMetadataManager(IBuildConfig buildConfig)
        {
            this.buildConfig = buildConfig;

            tags = new ConcurrentDictionary<string, string>();
            tags.TryAdd("env", GetEnvironment());
            tags.TryAdd("version", ClearTagValue($"{AppConfig.Version}.{buildConfig.BuildNumber}"));
            tags.TryAdd("platform", GetPlatform());
            tags.TryAdd("gpu", ClearTagValue($"{SystemInfo.graphicsDeviceVendor ?? NaTagValue}.{SystemInfo.graphicsDeviceName}"));
            tags.TryAdd("os", ClearTagValue(SystemInfo.operatingSystem));
            tags.TryAdd("cpu", ClearTagValue(SystemInfo.processorType));
            tags.TryAdd("project_id", GetProjectId());
            // Stored as reported, without ClearTagValue.
            tags.TryAdd("device_id", SystemInfo.deviceUniqueIdentifier);

            // Publishes without raising BeforeTagsChanged, since no handler can be attached yet.
            SetGlobalTagsVariables();
        }

        public string[] GetCurrentTagsEnum()
        {
            var values = tags
                .Where(g => !string.IsNullOrEmpty(g.Key) && !string.IsNullOrEmpty(g.Value))
                .Select(g => $"{g.Key}:{g.Value}")
                .ToArray();
            return values;
        }

        public IReadOnlyDictionary<string, string> GetTags()
        {
            // Returns a copy, so callers can't alter the live tags.
            return tags.ToDictionary(g => g.Key, g => g.Value);
        }

        public void RegisterUser(string firebaseId)
        {
            var user = new DatadogUserData
            {
                FirebaseUid = firebaseId
            };
            // Stored as a JSON string separate from the tags, holding only the Firebase UID.
            GlobalDiagnosticsContext.Set("sydenor_user", user.ToJSON());
        }

        public void UnregisterUser()
        {
            GlobalDiagnosticsContext.Set("sydenor_user", (string)null);
        }

        /// <summary>
        /// Lowercases the name, strips the words screen, desktop and mobile, then cleans it; for
        /// example, "MainScreen" becomes "main". An empty input clears the tag, which removes it
        /// from the published string.
        /// </summary>
        public void SetScreen(string screen)
        {
            if (string.IsNullOrEmpty(screen))
            {
                tags[ScreenTagValueExcludeScreen] = string.Empty;
            }
            else
            {
                tags[ScreenTagValueExcludeScreen] = ClearTagValue(screen
                    .ToLower()
                    .Replace(ScreenTagValueExcludeScreen, string.Empty)
                    .Replace(ScreenTagValueExcludeDesktop, string.Empty)
                    .Replace(ScreenTagValueExcludeMobile, string.Empty));
            }
            UpdateGlobalTagsVariables();
        }

        public void FinishActivity()
        {
            // Setting empty values hides route and activity from the published string while
            // keeping the keys.
            tags["route"] = string.Empty;
            tags["activity"] = string.Empty;
            UpdateGlobalTagsVariables();
        }

        private void UpdateGlobalTagsVariables()
        {
            // Handlers run before the new tag string is published, so they still see the old
            // global value.
            OnBeforeTagsChanged();
            SetGlobalTagsVariables();
        }

        private void SetGlobalTagsVariables()
        {
            GlobalDiagnosticsContext.Set("sydenor_tags", string.Join(TagsJoinChar, GetCurrentTagsEnum()));
        }

        private string GetEnvironment()
        {
            if (buildConfig.IsDebug)
            {
                return "dev";
            }

            return "prod";
        }

        private string GetProjectId()
        {
            if (buildConfig.IsDebug)
            {
                return "virtualtraining-dev";
            }

            return "virtualtraining-prod";
        }

        private string GetPlatform()
        {
            // Editor and player runtimes map to the same tag, so OSXEditor and OSXPlayer both give
            // "osx"; any other platform gives "unknown".
            switch (Platform.RuntimePlatform)
            {
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                    return "osx";
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    return "win";
                case RuntimePlatform.IPhonePlayer:
                    return "ios";
                case RuntimePlatform.Android:
                    return "android";
                case RuntimePlatform.tvOS:
                    return "tvos";
                default:
                    return "unknown";
            }
        }

        private void OnBeforeTagsChanged()
        {
            BeforeTagsChanged?.Invoke(this, EventArgs.Empty);
        }

        private static string ClearTagValue(string value)
        {
            // Spaces become hyphens before trimming, so only other whitespace is trimmed; for
            // example, "Apple M1" becomes "apple-m1". A null value becomes empty, which drops the
            // tag from the published string.
            return value?.Replace(ReplaceValue, SpaceReplaceValue).Trim().ToLower() ?? string.Empty;
        }
    }
}
