using System.Collections.Concurrent;
using NLog;
using SydenorLib.Logging;

namespace Sydenor.UI
{
    /// <summary>
    /// The operating system's open-file and folder dialogs. The host is the user here: each dialog takes
    /// the next answer the host queued in <see cref="HostAnswers"/> (the chosen paths); no queued answer
    /// means the user cancelled the dialog.
    /// </summary>
    public static class OpenFileDialog
    {
        private static readonly ILogger Log = SydenorLogger.GetLogger();

        public static readonly ConcurrentQueue<string[]> HostAnswers = new ConcurrentQueue<string[]>();

        public static string[] GetOpenVideoFileDialogOSX(string folder)
        {
            return Ask("video files", folder);
        }

        public static string GetOpenImageFileDialogOSX(string folder)
        {
            var paths = Ask("an image file", folder);
            return paths == null || paths.Length == 0 ? null : paths[0];
        }

        public static string[] GetOpenExtractGpxFileDialog(string folder)
        {
            return Ask("video files to extract GPX from", folder);
        }

        public static string[] OpenFolderPanel(string title, string folder, bool multiselect)
        {
            return Ask(title, folder);
        }

        private static string[] Ask(string what, string folder)
        {
            if (HostAnswers.TryDequeue(out var paths))
            {
                Log.Info($"File dialog ({what}, in {folder}): {string.Join(", ", paths)}");
                return paths;
            }

            Log.Info($"File dialog ({what}, in {folder}) cancelled");
            return null;
        }
    }
}
