/*
 * Reports FFmpeg support when the major version parsed from SystemInfo.operatingSystem is 12 or
 * more.
 */
using System;
using NLog;
using SydenorLib.Logging;
using UnityEngine;

namespace Sydenor.UI.Utils
{
    public static class FFmpegHelperApp
    {
        private static readonly NLog.ILogger Log = SydenorLogger.GetLogger();
        public static bool IsFFmpegSupported => ReadOSXSystemVersion() >= 12;

        private static int ReadOSXSystemVersion()
        {
            int major = 0;
            try
            {
                // Takes the last space-separated word and the part before its first dot, so
                // "13.4.1" gives 13; any parse failure is logged and gives 0, which reports no
                // support.
                string[] systemVersionStrings = SystemInfo.operatingSystem.Split(' ');
                string version = systemVersionStrings[^1].Split(".")[0];
                major = Int32.Parse(version);
            }
            catch (Exception e)
            {
                Log.Warn("OSX version not recognized: " + e.Message);
            }
            return major;
        }
    }
}
