// Replacement for Caliburn.Micro 3.x (not served by any registry here): only the members src calls,
// plus what a bootstrapper needs; written from its callers.
using System;

namespace Caliburn.Micro
{
    /// <summary>Runs actions on the UI thread through <see cref="PlatformProvider.Current"/>.</summary>
    public static class Execute
    {
        /// <summary>Queues the action on the UI thread and returns at once.</summary>
        public static void BeginOnUIThread(this Action action)
        {
            PlatformProvider.Current.BeginOnUIThread(action);
        }

        /// <summary>Runs the action on the UI thread and waits for it; inline when already on it.</summary>
        public static void OnUIThread(this Action action)
        {
            PlatformProvider.Current.OnUIThread(action);
        }
    }
}
