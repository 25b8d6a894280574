// Replacement for Caliburn.Micro 3.x (not served by any registry here): only the members src calls,
// plus what a bootstrapper needs; written from its callers.
using System;

namespace Caliburn.Micro
{
    /// <summary>Platform services: the UI thread.</summary>
    public interface IPlatformProvider
    {
        /// <summary>Queues the action on the UI thread and returns at once.</summary>
        void BeginOnUIThread(Action action);

        /// <summary>Runs the action on the UI thread and waits for it (inline when already there).</summary>
        void OnUIThread(Action action);
    }
}
