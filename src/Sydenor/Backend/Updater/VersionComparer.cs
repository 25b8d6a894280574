/*
 * Compares dotted version strings part by part. Parts that both parse as integers compare
 * numerically, others by ordinal order. When all shared parts match, forceAllParts makes the
 * version with more parts the greater; otherwise the two count as equal. Equality is plain string
 * equality.
 */
using System;

namespace Sydenor.Backend.Updater
{
    public class VersionComparer : IComparable<VersionComparer>, IEquatable<VersionComparer>
    {
        private VersionComparer(string version)
        {
            // A null version throws, so Compare rejects null on either side.
            Version = version ?? throw new ArgumentNullException(nameof(version), "Version can not be null");
        }

        private string Version { get; }

        public static int Compare(string version1, string version2, bool forceAllParts = true)
        {
            return new VersionComparer(version1).CompareTo(new VersionComparer(version2), forceAllParts);
        }

        private static string NullToEmpty(string s)
        {
            return string.IsNullOrEmpty(s) ? "" : s;
        }

        /// <summary>
        /// The IComparable form always counts all parts.
        /// </summary>
        public int CompareTo(VersionComparer other)
        {
            return CompareTo(other, true);
        }

        private int CompareTo(VersionComparer other, bool forceAllParts)
        {
            if (other == null)
            {
                throw new ArgumentNullException(nameof(other), "Other version can not be null");
            }

            if (Equals(other))
            {
                return 0;
            }

            var thisArray = NullToEmpty(Version).Split('.');
            var otherArray = NullToEmpty(other.Version).Split('.');

            var arrayMinLength = Math.Min(thisArray.Length, otherArray.Length);

            // "1.10" vs "1.9" gives 1, since 10 > 9 numerically; "1.a" vs "1.b" falls back to
            // ordinal order and gives a negative value.
            for (var i = 0; i < arrayMinLength; i++)
            {
                var comparedPart = ComparePart(thisArray[i], otherArray[i]);
                if (comparedPart != 0)
                {
                    return comparedPart;
                }
            }

            // For "1.0" vs "1.0.0" this returns 0; with forceAllParts the part counts 2 and 3 give
            // -1.
            if (!forceAllParts)
            {
                return 0;
            }

            return thisArray.Length.CompareTo(otherArray.Length);
        }

        public bool Equals(VersionComparer other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            return Version == other.Version;
        }

        private static int ComparePart(string thisPart, string otherPart)
        {
            if (int.TryParse(thisPart, out var thisInt) && int.TryParse(otherPart, out var otherInt))
            {
                return thisInt.CompareTo(otherInt);
            }

            return string.Compare(thisPart, otherPart, StringComparison.Ordinal);
        }
    }
}
