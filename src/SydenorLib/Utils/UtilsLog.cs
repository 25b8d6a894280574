namespace SydenorLib.Utils
{
    /// <summary>
    /// Where the utilities log; nothing is logged until the application sets <see cref="Logger"/>.
    /// </summary>
    public static class UtilsLog
    {
        public static IUtilsLogger Logger { get; set; }
    }
}
