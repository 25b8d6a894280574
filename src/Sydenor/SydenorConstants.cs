/*
 * Compile-time constants holding one account's numeric id and its name.
 */
namespace Sydenor
{
    public class SydenorConstants
    {
        public const int SydenorAccountId = 32266;

        public const string SydenorAccountName = "SYDENOR";
    }
}
