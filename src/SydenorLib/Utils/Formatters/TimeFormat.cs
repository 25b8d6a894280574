namespace SydenorLib.Utils.Formatters
{
    public enum TimeFormat
    {
        /// <summary>Whole minutes and two-digit seconds: 5:07, 75:00.</summary>
        MinuteSeconds
    }
}
