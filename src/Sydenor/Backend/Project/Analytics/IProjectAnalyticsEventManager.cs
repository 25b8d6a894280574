/*
 * Sends project-created and project-opened analytics events asynchronously.
 */
using System.Threading.Tasks;

namespace Sydenor.Backend.Project.Analytics
{
    public interface IProjectAnalyticsEventManager
    {
        Task SendProjectCreatedEventAsync(string name);
        Task SendProjectOpenedEventAsync(string id, string name);
    }
}
