/*
 * Packs an AR scene's GPS, scene and summary files, plus an optional thumbnail named by the
 * summary's ImageName, into one binary blob, and unpacks such a blob back onto disk. The blob
 * opens with a header: an Int64 UTC file time, a format version, an encryption flag and a
 * thumbnail flag. Length-prefixed byte blocks follow for GPS, scene, summary and, when flagged,
 * the thumbnail. GenerateCloudSaveFileData writes this layout and ApplyCloudSaveFile reads it in
 * exactly the same order, so a change to one must be mirrored in the other.
 * GetCloudSaveFileTimestamp reads only the leading timestamp from a saved blob file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Sydenor.Backend.AR;
using Sydenor.Backend.AR.Serialization;
using Sydenor.SydenorLib.ThirdParty.SystemTextJson;

namespace Sydenor.Backend.AR.Update
{
    internal class CloudSaveHelper
    {
        /// <summary>
        /// Paths of the files packed into and restored from a cloud save; the thumbnail entry is a
        /// directory, which is joined with the summary's ImageName to get the file.
        /// </summary>
        public struct CloudSaveFileList
        {
            public string SceneDataFilePath { get; set; }
            public string GpsDataFilePath { get; set; }
            public string SummaryDataFilePath { get; set; }
            public string ThubnailDirectoryPath { get; set; }
        }

        /// <summary>
        /// Keeps the text up to and including the last '}', so characters after the JSON object are
        /// dropped before parsing; for example {"a":1}xyz becomes {"a":1}. With no '}' at all,
        /// LastIndexOf gives -1 and the result is an empty string.
        /// </summary>
        private static string ReadClearJsonSummaryData(string s)
        {
            var lastBraceIndex = s.LastIndexOf('}');
            return s.Substring(0, lastBraceIndex + 1);
        }

        /// <summary>
        /// True only when filePath resolves to a location under directoryPath, with an empty
        /// directory meaning the current one. The base gets exactly one trailing separator so that,
        /// for a base "thumbs", a file in "thumbs2" does not match by prefix. The comparison is
        /// ordinal and case-sensitive, and a name such as "../x.png" resolves outside and gives
        /// false.
        /// </summary>
        private static bool IsInsideDirectory(string directoryPath, string filePath)
        {
            var baseDir = Path.GetFullPath(string.IsNullOrEmpty(directoryPath) ? "." : directoryPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(filePath);
            return fullPath.StartsWith(baseDir, StringComparison.Ordinal);
        }

        public static byte[] GenerateCloudSaveFileData(CloudSaveFileList list)
        {
            var gpsFileBytes = File.ReadAllBytes(list.GpsDataFilePath);
            var sceneFileBytes = File.ReadAllBytes(list.SceneDataFilePath);
            var summaryFileBytes = File.ReadAllBytes(list.SummaryDataFilePath);
            byte[] thubnailFileBytes = null;

            // The summary file is read again as text so that its ImageName can locate the
            // thumbnail.
            var summaryData = JsonUtils.ToObject<ARSummaryData>(ReadClearJsonSummaryData(File.ReadAllText(list.SummaryDataFilePath)));

            if (!String.IsNullOrEmpty(summaryData.ImageName))
            {
                // Path.Combine returns ImageName unchanged when it is rooted; the
                // IsInsideDirectory check below then rejects it unless it lies in the thumbnail
                // directory.
                var thubnailFilePath = Path.Combine(list.ThubnailDirectoryPath, summaryData.ImageName);

                // A missing or out-of-directory thumbnail is not an error: the blob is written
                // with the thumbnail flag set to 0.
                if (IsInsideDirectory(list.ThubnailDirectoryPath, thubnailFilePath) && File.Exists(thubnailFilePath))
                {
                    thubnailFileBytes = File.ReadAllBytes(thubnailFilePath);
                }
            }

            var memStream = new MemoryStream();
            var memWriter = new BinaryWriter(memStream);
            // The first header field is the save time as a UTC Windows file time, which
            // GetCloudSaveFileTimestamp and ApplyCloudSaveFile read back.
            memWriter.Write(DateTime.UtcNow.ToFileTimeUtc());
            memWriter.Write((Int32)1); //version1
            memWriter.Write((Int32)1); //encrypto flag - must be 1 for future encryption
            // ApplyCloudSaveFile treats only the value 1 as meaning that a thumbnail block is
            // present.
            memWriter.Write(thubnailFileBytes == null ? 0 : 1);
            // BinaryWriter.Write(byte[]) writes raw bytes with no length, so each block is
            // preceded by its Int32 length for the reader.
            memWriter.Write(gpsFileBytes.Length);
            memWriter.Write(gpsFileBytes);
            memWriter.Write(sceneFileBytes.Length);
            memWriter.Write(sceneFileBytes);
            memWriter.Write(summaryFileBytes.Length);
            memWriter.Write(summaryFileBytes);

            if (thubnailFileBytes != null)
            {
                memWriter.Write(thubnailFileBytes.Length);
                memWriter.Write(thubnailFileBytes);
            }

            // Rewinds the stream and copies its whole content into a new array sized to its
            // length.
            memStream.Seek(0, SeekOrigin.Begin);
            var retArray = new byte[memStream.Length];
            memStream.Read(retArray, 0, retArray.Length);
            memStream.Dispose();
            memWriter.Close();
            memWriter.Dispose();
            return retArray;
        }

        public static DateTime GetCloudSaveFileTimestamp(string filePath)
        {
            // Reads just the first 8 bytes; a file shorter than that makes ReadInt64 throw
            // EndOfStreamException.
            var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            var fileReader = new BinaryReader(fileStream);
            var timeStamp = DateTime.FromFileTimeUtc(fileReader.ReadInt64());
            fileReader.Close();
            fileStream.Close();
            fileReader.Dispose();
            fileStream.Dispose();
            return timeStamp;
        }

        public static async Task ApplyCloudSaveFile(CloudSaveFileList list, byte[] fileData)
        {
            // Parses the header in the same order that GenerateCloudSaveFileData writes it.
            var fileReader = new BinaryReader(new MemoryStream(fileData));
            var timeStamp = DateTime.FromFileTimeUtc(fileReader.ReadInt64());
            // Read to advance past the version field.
            var formatVersion = fileReader.ReadInt32();
            var encryptoType = fileReader.ReadInt32();

            // Flag values 0 and 1 are accepted; anything larger aborts before any file is written.
            if (encryptoType > 1)
            {
                throw new ApplicationException("Incompatible version of cloud save");
            }

            var thubnailExist = 1 == fileReader.ReadInt32();

            var gpsLength = fileReader.ReadInt32();
            // ReadBytes returns fewer bytes than requested if the blob ends early, whereas a
            // missing length prefix makes ReadInt32 throw.
            var gpsData = fileReader.ReadBytes(gpsLength);

            var sceneLength = fileReader.ReadInt32();
            var sceneData = fileReader.ReadBytes(sceneLength);

            var summaryLength = fileReader.ReadInt32();
            var summaryData = fileReader.ReadBytes(summaryLength);

            byte[] thubnailData = null;

            if (thubnailExist)
            {
                var thubnailLength = fileReader.ReadInt32();
                thubnailData = fileReader.ReadBytes(thubnailLength);
            }

            fileReader.Close();
            fileReader.Dispose();

            // Every block is parsed before any file is overwritten, so a blob that throws during
            // parsing leaves the existing files untouched.
            await File.WriteAllBytesAsync(list.GpsDataFilePath, gpsData);
            await File.WriteAllBytesAsync(list.SceneDataFilePath, sceneData);
            await File.WriteAllBytesAsync(list.SummaryDataFilePath, summaryData);

            if (thubnailData != null)
            {
                // The thumbnail's file name comes from the summary just written to disk, so it
                // follows the restored summary rather than the earlier local one.
                var summaryDataObj = JsonUtils.ToObject<ARSummaryData>(ReadClearJsonSummaryData(File.ReadAllText(list.SummaryDataFilePath)));
                if (!String.IsNullOrEmpty(summaryDataObj.ImageName))
                {
                    var thubnailFilePath = Path.Combine(list.ThubnailDirectoryPath, summaryDataObj.ImageName);
                    if (IsInsideDirectory(list.ThubnailDirectoryPath, thubnailFilePath))
                    {
                        // File.WriteAllBytesAsync does not create missing directories, so the
                        // thumbnail directory is created first.
                        var thubnailDirInfo = new DirectoryInfo(list.ThubnailDirectoryPath);

                        if (false == thubnailDirInfo.Exists)
                        {
                            thubnailDirInfo.Create();
                        }

                        await File.WriteAllBytesAsync(thubnailFilePath, thubnailData);
                    }
                }
            }
        }
    }
}
