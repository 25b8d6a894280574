/*
 * Locates the .lrv low-resolution companion of a GoPro .mp4 in the same folder. The mp4 stem
 * decides the path. Newer names of G, a capital letter, two chapter digits and four file digits
 * are matched on those digits. Older names of GOPR plus four digits are matched on those four
 * digits. A candidate counts only if it can be opened for reading, and IsProjectLowResReady
 * applies this test to every video of a project.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Sydenor.Backend.Project.Model;

namespace Sydenor.Backend.Utils
{
    public static class GoProLowResMatch
    {
        private const string LowResFileExtension = ".lrv";

        /// <summary>
        /// Case-sensitive, unlike OldPat; GX010123 yields chapter 01 and file 0123.
        /// </summary>
        private static readonly Regex NewPat = new Regex(@"^G[A-Z](\d{2})(\d{4})$",
            RegexOptions.Compiled);

        private static readonly Regex OldPat = new Regex(@"^GOPR(\d{4})$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static bool TryFindLrvForMp4(string mp4Path, out string lrvPath)
        {
            lrvPath = null;
            var dir = Path.GetDirectoryName(mp4Path);
            var mp4Stem = Path.GetFileNameWithoutExtension(mp4Path);
            var mp4New = NewPat.Match(mp4Stem);
            var mp4Old = OldPat.Match(mp4Stem);

            // Extension matching ignores case, so .LRV files are found too.
            var files = Directory.EnumerateFiles(dir)
                .Where(f => string.Equals(Path.GetExtension(f), LowResFileExtension, StringComparison.OrdinalIgnoreCase))
                .Select(f => new
                {
                    Path = f,
                    Stem = Path.GetFileNameWithoutExtension(f)
                })
                .ToArray();

            if (mp4New.Success)
            {
                var ch = mp4New.Groups[1].Value;
                var no = mp4New.Groups[2].Value;
                // Any new-style lrv with the same chapter and file digits matches, whatever its
                // two letters; the first in enumeration order is taken.
                var exact = files.FirstOrDefault(x =>
                {
                    var m = NewPat.Match(x.Stem);
                    return m.Success && m.Groups[1].Value == ch && m.Groups[2].Value == no;
                });
                if (exact != null && CanReadFile(exact.Path))
                {
                    lrvPath = exact.Path;
                    return true;
                }

                // Fallback built by replacing the first two letters with GL, so GX010123 becomes
                // GL010123, compared exactly.
                var guessStem = "GL" + mp4Stem.Substring(2);
                var guess = files.FirstOrDefault(x => string.Equals(x.Stem, guessStem, StringComparison.Ordinal));
                if (guess != null && CanReadFile(guess.Path))
                {
                    lrvPath = guess.Path;
                    return true;
                }

                return false;
            }

            // A stem matching neither pattern has no findable companion.
            if (!mp4Old.Success)
            {
                return false;
            }

            var last4 = mp4Old.Groups[1].Value;
            // Old-style lrv names must themselves match GOPR plus the same four digits, in any
            // letter case.
            var oldLrv = files.FirstOrDefault(x =>
            {
                var m = OldPat.Match(x.Stem);
                return m.Success && m.Groups[1].Value == last4;
            });
            if (oldLrv == null || !CanReadFile(oldLrv.Path))
            {
                return false;
            }

            lrvPath = oldLrv.Path;
            return true;
        }

        public static bool IsProjectLowResReady(LocalProjectData data)
        {
            // A project with no video files counts as ready, since All is true on an empty
            // sequence.
            return data.VideoFiles.All(t => TryFindLrvForMp4(t.VideoFilePath, out _));
        }

        private static bool CanReadFile(string path)
        {
            try
            {
                // Opening and disposing at once only probes readability; any failure, such as a
                // lock or a missing permission, counts as unreadable.
                using (File.Open(path, FileMode.Open, FileAccess.Read))
                {
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
