// Replacement for Caliburn.Micro 3.x (not served by any registry here): only the members src calls,
// plus what a bootstrapper needs; written from its callers.
using System;

namespace Caliburn.Micro
{
    /// <summary>Message bus: subscribers implement <see cref="IHandle{TMessage}"/> and are held weakly.</summary>
    public interface IEventAggregator
    {
        /// <summary>Subscribes every IHandle&lt;T&gt; of <paramref name="subscriber"/>; a second call does nothing.</summary>
        void Subscribe(object subscriber);

        /// <summary>
        /// As <see cref="Subscribe(object)"/>, but each delivery to this subscriber goes through <paramref name="marshal"/>
        /// (not in Caliburn.Micro 3; it carries the project's SubscribeBeginOnUIThread).
        /// </summary>
        void Subscribe(object subscriber, Action<Action> marshal);

        /// <summary>
        /// Caliburn.Micro 3's HandlerExistsFor(Type) has no counterpart in this stub.
        /// </summary>
        void Unsubscribe(object subscriber);

        /// <summary>Delivers <paramref name="message"/> to the subscribers, the delivery being run by <paramref name="marshal"/>.</summary>
        void Publish(object message, Action<Action> marshal);
    }
}
