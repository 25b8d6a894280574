// Replacement for Caliburn.Micro 3.x (not served by any registry here): only the members src calls,
// plus what a bootstrapper needs; written from its callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Caliburn.Micro
{
    /// <summary>
    /// Caliburn.Micro 3 style event aggregator. Subscribers are held by weak references and dropped once collected;
    /// a subscriber receives every message assignable to the T of each IHandle&lt;T&gt; it implements.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly List<Handler> handlers = new List<Handler>();

        public EventAggregator()
        {
            // Unlike Caliburn.Micro, creating the aggregator here also records the current
            // SynchronizationContext as the UI context that DefaultPlatformProvider uses.
            UIContext.TryCapture();
        }

        public virtual void Subscribe(object subscriber)
        {
            Subscribe(subscriber, null);
        }

        public virtual void Subscribe(object subscriber, Action<Action> marshal)
        {
            if (subscriber == null)
            {
                throw new ArgumentNullException(nameof(subscriber));
            }

            lock (handlers)
            {
                if (handlers.Any(x => x.Matches(subscriber)))
                {
                    return;
                }

                handlers.Add(new Handler(subscriber, marshal));
            }
        }

        public virtual void Unsubscribe(object subscriber)
        {
            if (subscriber == null)
            {
                throw new ArgumentNullException(nameof(subscriber));
            }

            lock (handlers)
            {
                handlers.RemoveAll(x => x.Matches(subscriber) || x.IsDead);
            }
        }

        public virtual void Publish(object message, Action<Action> marshal)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }

            if (marshal == null)
            {
                throw new ArgumentNullException(nameof(marshal));
            }

            Handler[] toNotify;
            lock (handlers)
            {
                toNotify = handlers.ToArray();
            }

            marshal(() =>
            {
                Type messageType = message.GetType();
                List<Handler> dead = new List<Handler>();
                foreach (Handler handler in toNotify)
                {
                    if (!handler.Handle(messageType, message))
                    {
                        dead.Add(handler);
                    }
                }

                if (dead.Count > 0)
                {
                    lock (handlers)
                    {
                        handlers.RemoveAll(dead.Contains);
                    }
                }
            });
        }

        private class Handler
        {
            private readonly WeakReference reference;
            private readonly Action<Action> marshal;
            private readonly Dictionary<Type, MethodInfo> supportedHandlers = new Dictionary<Type, MethodInfo>();

            public Handler(object subscriber, Action<Action> marshal)
            {
                reference = new WeakReference(subscriber);
                this.marshal = marshal;

                IEnumerable<Type> interfaces = subscriber.GetType().GetInterfaces()
                    .Where(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IHandle<>));
                foreach (Type handleInterface in interfaces)
                {
                    Type messageType = handleInterface.GetGenericArguments()[0];
                    MethodInfo method = handleInterface.GetMethod("Handle", new[] { messageType });
                    if (method != null)
                    {
                        supportedHandlers[messageType] = method;
                    }
                }
            }

            public bool IsDead
            {
                get { return reference.Target == null; }
            }

            public bool Matches(object instance)
            {
                return ReferenceEquals(reference.Target, instance);
            }

            /// <summary>Delivers the message; false when the subscriber has been collected.</summary>
            public bool Handle(Type messageType, object message)
            {
                object target = reference.Target;
                if (target == null)
                {
                    return false;
                }

                List<MethodInfo> methods = supportedHandlers
                    .Where(pair => pair.Key.IsAssignableFrom(messageType))
                    .Select(pair => pair.Value)
                    .ToList();
                if (methods.Count == 0)
                {
                    return true;
                }

                Action deliver = () =>
                {
                    foreach (MethodInfo method in methods)
                    {
                        try
                        {
                            method.Invoke(target, new[] { message });
                        }
                        catch (TargetInvocationException e) when (e.InnerException != null)
                        {
                            // Rethrows the handler's own exception with its original stack trace.
                            // Caliburn.Micro invokes the handler through reflection without
                            // unwrapping, so its callers see a TargetInvocationException instead.
                            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                        }
                    }
                };

                if (marshal == null)
                {
                    deliver();
                }
                else
                {
                    marshal(deliver);
                }

                return true;
            }
        }
    }
}
