/*
 * Enumerates the two kinds of analytics component: main and screen.
 */
namespace SydenorLib.Analytics.Model
{
    public enum AnalyticsComponentType
    {
        Main,
        Screen
    }
}
