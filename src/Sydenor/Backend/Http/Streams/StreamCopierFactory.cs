/*
 * Chooses stream copier implementations by platform, with larger buffers on Android. Advanced
 * copiers use 16 buffers of 256 KiB there versus 64 KiB elsewhere, and basic ones use 64 KiB
 * versus 4 KiB.
 */
using SydenorLib.Common;

namespace Sydenor.Backend.Http.Streams
{
    public static class StreamCopierFactory
    {
        public static IStreamCopier CreateAdvanced()
        {
            return Platform.IsAndroid 
                ? new AdvancedAndroidStreamCopier(256 * 1024, 16, 1024 * 1024) 
                : new AdvancedStreamCopier(64 * 1024, 16, 1024 * 1024);
        }

        public static IStreamCopier CreateBasic()
        {
            return Platform.IsAndroid 
                ? new BasicAndroidStreamCopier(64 * 1024, 1024 * 1024)
                : new BasicStreamCopier(4096, 16384);
        }
    }
}
