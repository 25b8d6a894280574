using System;
using System.Globalization;
using System.Linq;

namespace SydenorLib.Logging
{
    public static class Util
    {
        /// <summary>
        /// A hash of the objects' text forms that stays the same between runs (the log-once hashes are stored),
        /// or null when there is nothing to hash.
        /// </summary>
        public static int? CountHash(object[] objects)
        {
            if (objects == null || objects.All(o => o == null))
            {
                return null;
            }

            unchecked
            {
                // FNV-1a over the invariant text of each object, with a separator between them
                var hash = (int)2166136261;
                foreach (var o in objects)
                {
                    foreach (var c in Convert.ToString(o, CultureInfo.InvariantCulture) ?? string.Empty)
                    {
                        hash = (hash ^ c) * 16777619;
                    }

                    hash = (hash ^ '\u001f') * 16777619;
                }

                return hash;
            }
        }
    }
}
