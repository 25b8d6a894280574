/*
 * Contract for a screen exposing its current project id and loading projects by id, optionally
 * forced.
 */
namespace Sydenor.UI.Screens.Common
{
    public interface IRemoteProjectScreen
    {
        public string CurrentProjectId { get; }
        public void LoadProject(string projectId, bool forceReload);
    }
}
