using System;
using System.Security.Cryptography;
using System.Text;

namespace SydenorLib.Utils
{
    /// <summary>
    /// Check sums of stored text: the MD5 of its UTF-8 bytes as 32 lower-case hex digits.
    /// </summary>
    public static class SimpleHasher
    {
        public static string HashUtf8(string data)
        {
            using (var md5 = MD5.Create())
            {
                return Convert.ToHexString(md5.ComputeHash(Encoding.UTF8.GetBytes(data ?? string.Empty))).ToLowerInvariant();
            }
        }

        public static bool CheckHashUtf8(string data, string hash)
        {
            return string.Equals(HashUtf8(data), hash?.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
