/*
 * Renders Guids as hyphenated strings in upper or lower case and builds a Guid from a long.
 */
using System;
using System.Text;

namespace Sydenor.Backend.Utils
{
    public static class GuidExtension
    {
        public static string OsxString(this Guid guid)
        {
            return guid.ToString("D").ToUpper();
        }

        public static string AndroidString(this Guid guid)
        {
            return guid.ToString("D");
        }

        public static Guid FromLong(long source)
        {
            var v = new byte[16];
            // The long's bytes, in machine byte order, fill the first eight bytes and the rest
            // stay zero; on little-endian, 1 gives 00000001-0000-0000-0000-000000000000.
            Array.Copy(BitConverter.GetBytes(source), v, sizeof(long));
            return new Guid(v);
        }
    }
}
