using System;
using Caliburn.Micro;

namespace Sydenor.Backend
{
    /// <summary>
    /// Base of the services that publish on, and listen to, the event aggregator: subscribes itself on creation
    /// (handlers queued on the UI thread when <c>handleOnUIThread</c>) and unsubscribes on dispose.
    /// </summary>
    public abstract class EventAggregatorSubscriber : IDisposable
    {
        protected readonly IEventAggregator messenger;
        private bool disposed;

        protected EventAggregatorSubscriber(IEventAggregator messenger = null, bool handleOnUIThread = false)
        {
            // Subscribing here happens before the derived constructors run. Their fields are not
            // yet set when the first message could arrive.
            this.messenger = messenger ?? IoC.Get<IEventAggregator>();
            if (handleOnUIThread)
            {
                this.messenger.SubscribeBeginOnUIThread(this);
            }
            else
            {
                this.messenger.Subscribe(this);
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            // Set before DoDisposeManaged runs, so a second Dispose, even one made from inside it,
            // returns at once.
            disposed = true;
            DoDisposeManaged();
        }

        /// <summary>
        /// Overrides must call the base method, or the instance stays subscribed.
        /// </summary>
        protected virtual void DoDisposeManaged()
        {
            messenger.Unsubscribe(this);
        }
    }
}
