// Replacement for Caliburn.Micro 3.x (not served by any registry here): only the members src calls,
// plus what a bootstrapper needs; written from its callers.
using System;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Caliburn.Micro
{
    /// <summary>Access to the current <see cref="IPlatformProvider"/>.</summary>
    public static class PlatformProvider
    {
        private static IPlatformProvider current = new DefaultPlatformProvider();

        /// <summary>
        /// The provider in use. By default a <see cref="DefaultPlatformProvider"/> that treats the first
        /// non-null <see cref="SynchronizationContext"/> seen by Caliburn as the UI thread's context.
        /// </summary>
        public static IPlatformProvider Current
        {
            get
            {
                UIContext.TryCapture();
                return current;
            }
            set
            {
                current = value ?? new DefaultPlatformProvider();
            }
        }
    }

    /// <summary>
    /// Marshals work to a UI <see cref="SynchronizationContext"/>: either the one given to the constructor, or the one
    /// that was current when Caliburn was first used on a thread that has one (the main thread, whose context the
    /// engine installs). With no context known yet, work runs inline on the caller's thread (as Caliburn's default does).
    /// </summary>
    public class DefaultPlatformProvider : IPlatformProvider
    {
        private readonly SynchronizationContext fixedContext;
        private readonly int fixedThreadId;

        public DefaultPlatformProvider()
        {
            fixedThreadId = -1;
        }

        /// <summary>Uses <paramref name="uiContext"/>; call this on the UI thread so that it is known as that thread.</summary>
        public DefaultPlatformProvider(SynchronizationContext uiContext)
        {
            fixedContext = uiContext ?? throw new ArgumentNullException(nameof(uiContext));
            fixedThreadId = Thread.CurrentThread.ManagedThreadId;
        }

        private SynchronizationContext Context
        {
            get { return fixedContext ?? UIContext.Captured; }
        }

        private bool CheckAccess()
        {
            SynchronizationContext context = Context;
            if (context == null)
            {
                return true;
            }

            if (SynchronizationContext.Current == context)
            {
                return true;
            }

            int threadId = fixedContext != null ? fixedThreadId : UIContext.CapturedThreadId;
            return threadId == Thread.CurrentThread.ManagedThreadId;
        }

        public void BeginOnUIThread(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            SynchronizationContext context = Context;
            if (context == null)
            {
                action();
                return;
            }

            context.Post(state => ((Action)state)(), action);
        }

        public void OnUIThread(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            if (CheckAccess())
            {
                action();
                return;
            }

            Exception error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim(false))
            {
                Context.Post(state =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                }, null);
                done.Wait();
            }

            if (error != null)
            {
                ExceptionDispatchInfo.Capture(error).Throw();
            }
        }
    }

    /// <summary>Remembers the first non-null SynchronizationContext Caliburn meets, and its thread.</summary>
    internal static class UIContext
    {
        private static SynchronizationContext captured;
        private static int capturedThreadId = -1;

        public static SynchronizationContext Captured
        {
            get
            {
                TryCapture();
                return Volatile.Read(ref captured);
            }
        }

        public static int CapturedThreadId
        {
            get { return Volatile.Read(ref capturedThreadId); }
        }

        public static void TryCapture()
        {
            if (Volatile.Read(ref captured) != null)
            {
                return;
            }

            SynchronizationContext context = SynchronizationContext.Current;
            if (context == null)
            {
                return;
            }

            if (Interlocked.CompareExchange(ref captured, context, null) == null)
            {
                Volatile.Write(ref capturedThreadId, Thread.CurrentThread.ManagedThreadId);
            }
        }
    }
}
