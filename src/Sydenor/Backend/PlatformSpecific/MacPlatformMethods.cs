/*
 * macOS platform methods, whose device id is Unity's unique device identifier with an "OSX_"
 * prefix and is cached by the base class.
 */
using Caliburn.Micro;
using SydenorLib.Configurations;
using UnityEngine;

namespace Sydenor.Backend.PlatformSpecific
{
    public class MacPlatformMethods : PlatformMethods
    {
        public MacPlatformMethods(IBuildConfig buildconfig = null) : base(buildconfig)
        {
        }

        protected override string GetDeviceId() => "OSX_" + SystemInfo.deviceUniqueIdentifier;
    }
}
