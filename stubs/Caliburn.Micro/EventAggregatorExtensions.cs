// Replacement for Caliburn.Micro 3.x (not served by any registry here): only the members src calls,
// plus what a bootstrapper needs; written from its callers.
using System;

namespace Caliburn.Micro
{
    /// <summary>Publishing shortcuts of Caliburn.Micro 3.</summary>
    public static class EventAggregatorExtensions
    {
        /// <summary>Delivers the message on the calling thread, before returning.</summary>
        public static void PublishOnCurrentThread(this IEventAggregator eventAggregator, object message)
        {
            eventAggregator.Publish(message, action => action());
        }

        /// <summary>Delivers the message on the UI thread and waits for it (inline when already there).</summary>
        public static void PublishOnUIThread(this IEventAggregator eventAggregator, object message)
        {
            eventAggregator.Publish(message, Execute.OnUIThread);
        }

        /// <summary>Queues the delivery on the UI thread and returns at once.</summary>
        public static void BeginPublishOnUIThread(this IEventAggregator eventAggregator, object message)
        {
            eventAggregator.Publish(message, Execute.BeginOnUIThread);
        }

        /// <summary>
        /// Not in Caliburn.Micro 3: the project's own extension (src/Sydenor/UI/Screens/UIScreen.cs:80, whose
        /// only matching import is Caliburn.Micro). Subscribes so that every delivery to this subscriber is queued
        /// on the UI thread, whatever thread publishes.
        /// </summary>
        public static void SubscribeBeginOnUIThread(this IEventAggregator eventAggregator, object subscriber)
        {
            eventAggregator.Subscribe(subscriber, Execute.BeginOnUIThread);
        }
    }
}
