using System.IO;

namespace SydenorLib.Utils
{
    public static class FileUtils
    {
        /// <summary>Deletes the file if it is there; a missing file or folder is not an error.</summary>
        public static void DeleteFile(this string path)
        {
            if (File.Exists(path))
            {
                UtilsLog.Logger?.Debug("Deleting file {FilePath}", path);
                File.Delete(path);
            }
        }

        /// <summary>Deletes the folder if it is there.</summary>
        public static void DeleteDirectory(string path, bool recursive)
        {
            if (Directory.Exists(path))
            {
                UtilsLog.Logger?.Debug("Deleting directory {DirectoryPath}", path);
                Directory.Delete(path, recursive);
            }
        }
    }
}
