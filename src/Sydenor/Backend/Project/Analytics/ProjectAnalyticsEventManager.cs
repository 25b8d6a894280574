/*
 * Sends project analytics events through the shared analytic event manager: "project_created" with
 * the project name, and "project_opened" with its name and id. Each method builds a data
 * collector, attaches its parameters and awaits SendAsync, so send errors reach the caller.
 */
using JetBrains.Annotations;
using System.Threading.Tasks;
using SydenorLib.Analytics;

namespace Sydenor.Backend.Project.Analytics
{
    [UsedImplicitly]
    public class ProjectAnalyticsEventManager : IProjectAnalyticsEventManager
    {
        private readonly IAnalyticEventManager analyticEventManager;

        public ProjectAnalyticsEventManager(IAnalyticEventManager analyticEventManager)
        {
            this.analyticEventManager = analyticEventManager;
        }

        public async Task SendProjectCreatedEventAsync(string name)
        {
            var eventData = analyticEventManager
                .CreateEventDataCollector("project_created");
            eventData.WithParameterValue("name", name);

            await eventData.SendAsync();
        }

        public async Task SendProjectOpenedEventAsync(string id, string name)
        {
            var eventData = analyticEventManager
                .CreateEventDataCollector("project_opened");
            eventData
                .WithParameterValue("name", name)
                .WithParameterValue("id", id);

            await eventData.SendAsync();
        }
    }
}
