/*
 * Names one success outcome and two failures: cloud load or project load failed.
 */
namespace Sydenor.UI.Screens.Common.AdminPanel
{
    public enum TesterIdResultState
    {
        Success,
        LoadFromCloudFailed,
        LoadProjectFailed
    }
}
