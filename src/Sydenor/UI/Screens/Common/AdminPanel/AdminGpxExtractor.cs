/*
 * Lets an admin pick MP4 videos or folders through a platform-specific dialog and writes a GPX
 * track beside each video, returning a (succeeded, failed) count pair. On Windows the dialog's
 * result is treated as individual files, unless its first entry is a nonexistent path named "all",
 * in which case that entry's folder is scanned. On Mac a folder panel is used and each chosen
 * folder is scanned. Every video goes through the single-file ExtractGpx, which writes a
 * same-named .gpx and, when the import throws, a same-named .err holding the exception message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Sydenor.Backend.Project.DataImport;
using Sydenor.Backend.Utils.IO;
using SydenorLib.Common;
using SydenorLib.Utils;

namespace Sydenor.UI.Screens.Common.AdminPanel
{
    public static class AdminGpxExtractor
    {
        /// <summary>
        /// Returns (0, 0) both on a platform that is neither Windows nor Mac and when the dialog is
        /// cancelled, so a caller cannot tell these apart from an empty selection.
        /// </summary>
        public static (int, int) ExtractGpx()
        {
            if (Platform.IsWindows)
                return ExtractGpxWin();

            if (Platform.IsMac)
                return ExtractGpxMac();

            return (0, 0); // unsupported platform
        }

        private static (int, int) ExtractGpxWin()
        {
            var inputFiles = OpenFileDialog.GetOpenExtractGpxFileDialog(
                Environment.GetFolderPath(Environment.SpecialFolder.Desktop));

            if (inputFiles.IsNullOrEmpty())
                return (0, 0);

            // Only the first entry is checked: picking a nonexistent C:\Videos\all switches to
            // folder mode and scans C:\Videos with all its subfolders, ignoring any other entries.
            if (!File.Exists(inputFiles[0]) && Path.GetFileNameWithoutExtension(inputFiles[0]) == "all")
            {
                string inputDir = Path.GetDirectoryName(inputFiles[0]);
                return ExtractGpxFromFolders(new[] { inputDir });
            }
            
            return ExtractGpxFromFiles(inputFiles);
        }

        private static (int, int) ExtractGpxMac()
        {
            var path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

            var inputFolders = OpenFileDialog.OpenFolderPanel("Select folder", path, true);
            if (inputFolders.IsNullOrEmpty())
                return (0, 0);

            return ExtractGpxFromFolders(inputFolders);
        }

        private static (int, int) ExtractGpxFromFiles(IEnumerable<string> inputFiles)
        {
            int numSucceeded = 0;
            int numFailed = 0;
            
            foreach (var inputFile in inputFiles) {
                // A path that no longer exists is skipped without being counted as a failure.
                if (!File.Exists(inputFile))
                    continue;

                if (ExtractGpx(inputFile))
                    numSucceeded++;
                else
                    numFailed++;
            }

            return (numSucceeded, numFailed);
        }

        private static (int, int) ExtractGpxFromFolders(IEnumerable<string> inputFolders)
        {
            int numSucceeded = 0;
            int numFailed = 0;

            foreach (var inputDir in inputFolders) {
                if (!Directory.Exists(inputDir))
                    continue;

                // AllDirectories makes the scan recursive, and only names matching *.mp4 are
                // passed on.
                foreach (var inputFile in Directory.GetFiles(inputDir, "*.mp4",
                             SearchOption.AllDirectories)) {
                    if (ExtractGpx(inputFile))
                        numSucceeded++;
                    else
                        numFailed++;
                }
            }

            return (numSucceeded, numFailed);
        }

        /// <summary>
        /// Generate GPX and write error log when failed.
        /// </summary>
        /// <param name="filePath">Path to video file</param>
        /// <returns>true when succeeded, false when failed</returns>
        private static bool ExtractGpx(string filePath)
        {
            if (!File.Exists(filePath))
                return false;
            
            var fileNameWithoutExt = Path.GetFileNameWithoutExtension(filePath);
            var dir = Path.GetDirectoryName(filePath);
            // For D:\rides\a.mp4 the outputs are D:\rides\a.gpx and D:\rides\a.err, next to the
            // video.
            var outputFile = Path.Combine(dir, fileNameWithoutExt + ".gpx");
            var outputErr = Path.Combine(dir, fileNameWithoutExt + ".err");

            try {
                VideoImport.ImportVideoWithGps(filePath, outputFile, false);
                // After a successful import the .err path is handed to FileUtils.DeleteFile, so a
                // log from an earlier failed run does not sit beside the new .gpx.
                FileUtils.DeleteFile(outputErr);

                return true;
            }
            catch (Exception e) {
                // The directory is ensured before writing the log, and every exception from the
                // import is turned into a false result, so one bad video does not stop the rest of
                // the batch.
                FilesystemUtils.EnsureDirsForFile(outputErr);
                File.WriteAllText(outputErr, e.Message);
                return false;
            }
        }
    }
}
