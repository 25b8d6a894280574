/*
 * Windows platform methods: the device id is Unity's unique device identifier with a "_WINDOWS"
 * suffix, and bringing the app window to front does nothing.
 */
using System;
using SydenorLib.Configurations;
using SydenorLib.Logging;
using UnityEngine;

namespace Sydenor.Backend.PlatformSpecific
{
    public class WindowsPlatformMethods : PlatformMethods
    {
        IntPtr window = IntPtr.Zero;
        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();
        public WindowsPlatformMethods(IBuildConfig buildconfig = null) : base(buildconfig)
        {
        }
        protected override string GetDeviceId() => SystemInfo.deviceUniqueIdentifier + "_WINDOWS";

        public override void BringAppWindowToFront()
        {
        }
    }
}
