/*
 * Base class for screen controllers that resolves the UI analytics manager from the IoC container
 * at construction and shares one static logger.
 */
using Caliburn.Micro;
using Sydenor.UI.Analytics;
using Sydenor.UI.Screens;
using SydenorLib.Logging;
using UnityEngine;

namespace Sydenor.UI.Screens {
    public class ScreenController {
        public IUiAnalyticsManager Analytics { get; private set; }

        public ScreenController() {
            Analytics = IoC.Get<IUiAnalyticsManager>();
        }

        protected static readonly NLog.ILogger Log = SydenorLogger.GetLogger();
    }
}
