using System;
using System.Text;

namespace SydenorLib.Utils.Security
{
    /// <summary>
    /// Light obfuscation of settings shipped inside the build: Base64 of the ASCII text XOR-ed with a fixed key.
    /// It hides the text from a casual look; it is not encryption.
    /// </summary>
    public static class SimpleCryptor
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("Sydenor");

        public static string DecryptAscii(string encrypted)
        {
            var bytes = Convert.FromBase64String(encrypted.Trim());
            for (var i = 0; i < bytes.Length; i++)
            {
                bytes[i] ^= Key[i % Key.Length];
            }

            return Encoding.ASCII.GetString(bytes);
        }
    }
}
