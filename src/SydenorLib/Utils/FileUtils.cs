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

        /// <summary>The file's text; null when the file is not there.</summary>
        public static string ReadAllText(string path)
        {
            return File.Exists(path) ? File.ReadAllText(path) : null;
        }

        /// <summary>Writes the text to the file, creating its folder if it is not there.</summary>
        public static void WriteAllText(string path, string text)
        {
            string dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(path, text);
        }
    }
}
