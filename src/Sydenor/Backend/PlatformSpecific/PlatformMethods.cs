/*
 * Base for per-platform helpers. Subclasses supply a device id, which is computed once and cached.
 * Shared members report the machine name, OS, device model, a platform name and a
 * version-with-build string. Virtual permission and window hooks default to no-ops or permissive
 * answers.
 */
using System;
using SydenorLib.Configurations;
using SydenorLib.Logging;
using UnityEngine;

namespace Sydenor.Backend.PlatformSpecific
{
    public abstract class PlatformMethods
    {
        /// <summary>
        /// Defers GetDeviceId to first use, so the abstract call never runs inside this constructor
        /// before a subclass is set up; the result is cached afterwards.
        /// </summary>
        private readonly Lazy<string> deviceIdLazy;
        protected readonly IBuildConfig buildConfig;
        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();

        protected abstract string GetDeviceId();
        public PlatformMethods(IBuildConfig buildconfig)
        {
            // A null argument falls back to the container's IBuildConfig.
            this.buildConfig = buildconfig ?? Caliburn.Micro.IoC.Get<IBuildConfig>();
            this.deviceIdLazy = new Lazy<string>(GetDeviceId);
        }

        public void Init()
        {
            Log.Info("Device id: {Device}", DeviceId());
        }

        public string MachineName()
        {
            return Environment.MachineName;
        }


        public static string OperatingSystem()
        {
            return SystemInfo.operatingSystem;
        }


        public static string DeviceModel()
        {
            return SystemInfo.deviceModel;
        }

        public virtual string DeviceId() => deviceIdLazy.Value;

        public virtual void BringAppWindowToFront()
        {
            // NOP
        }

        public static string GetPlatform()
        {
            // Editor and player builds of the same OS map to one name; any other platform throws
            // InvalidOperationException.
            return Application.platform switch
            {
                RuntimePlatform.WindowsPlayer or RuntimePlatform.WindowsEditor => "WINDOWS",
                RuntimePlatform.OSXPlayer or RuntimePlatform.OSXEditor => "OSX",
                RuntimePlatform.Android => "ANDROID",
                RuntimePlatform.IPhonePlayer => "IOS",
                RuntimePlatform.tvOS => "TVOS",
                _ => throw new InvalidOperationException("Unknown platform: " + Application.platform)
            };
        }

        public virtual string GetApplicationVersionWithBuild()
        {
            // Example: version "1.4" with build number 52 gives "1.4.52".
            return $"{Settings.AppConfig.Version}.{this.buildConfig.BuildNumber}";
        }

        public virtual bool ShouldCheckLocationPermission() => false;
        public virtual void AskBluetoothPermission()
        {
            // no-op
        }

        public virtual bool CheckBluetoothPermission() => true;


    }
}
