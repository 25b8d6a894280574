// Stand-in for the native SXPlayer plugin (SydenorLib.Video.SXPlayer), renders nothing.
// The small types around the player: modes, open parameters and helpers.
using System;
using System.IO;

namespace SydenorLib.Video.SXPlayer
{
    public enum SXPlayerRenderMode
    {
        ShowVideo,
        Raw
    }

    public enum SXPlayerUpdateTextureMode
    {
        // The player presents the decoded frame in its own Update.
        Automatic,

        // The frame is presented when the caller calls UpdateTexture (after the driver has presented).
        AfterDriverPresentAsync
    }

    public enum SXPlayerShaderVariant
    {
        Legacy,
        Generation2
    }

    public enum HWDeviceRelated
    {
        // The failure does not depend on the decoding device: a software decoder would fail the same way.
        SamePlatform,
        PossiblyHardware
    }

    public sealed class SXPlayerVideoOpenParameters
    {
        public SXPlayerVideoOpenParameters(string videoUrl, bool useHardwareAcceleration)
        {
            VideoUrl = videoUrl;
            UseHardwareAcceleration = useHardwareAcceleration;
        }

        public string VideoUrl { get; }

        public bool UseHardwareAcceleration { get; }
    }

    public static class SXPlayerHelper
    {
        public static HWDeviceRelated GetHWDeviceRelated(Exception ex)
        {
            return ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException
                ? HWDeviceRelated.SamePlatform
                : HWDeviceRelated.PossiblyHardware;
        }
    }

    public static class SXPlayerShaderVariantUtils
    {
        public static SXPlayerShaderVariant ForGeneration(int videoGeneration)
        {
            return videoGeneration >= 2 ? SXPlayerShaderVariant.Generation2 : SXPlayerShaderVariant.Legacy;
        }
    }
}
