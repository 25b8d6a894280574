/*
 * Times a span of work for a using block. The constructor records the clock time and the starting
 * thread id on the given log event builder. Dispose adds the finishing thread id and the elapsed
 * duration, runs the OnFinish hook for subclasses, and writes the event. Properties added through
 * AddPayloadParam before disposal are sent with it.
 */
using System;
using System.Threading;
using NLog;
using SydenorLib.Utils.Clocks;

namespace Sydenor.Backend.Logging.Metrics.Common
{
    public class DurationLogScope : IDurationLogScope
    {
        private readonly TimeSpan started;
        private readonly string callMember;
        private bool isDisposed;

        public DurationLogScope(LogEventBuilder leb, string memberName = "")
        {
            started = Clock.ClockInstance.Now;
            LogEventBuilder = leb;
            isDisposed = false;
            leb.WithThreadId(Thread.CurrentThread.ManagedThreadId);
            callMember = memberName;
        }

        protected TimeSpan FromStart() => Clock.ClockInstance.Now - started;

        protected LogEventBuilder LogEventBuilder { get; }

        public virtual void Dispose()
        {
            // Repeated Dispose calls are ignored, so the event is logged at most once.
            if (isDisposed) return;
            isDisposed = true;
            
            try
            {
                var diff = this.FromStart();
                this.LogEventBuilder.WithFinishedThreadId(Thread.CurrentThread.ManagedThreadId).WithDuration(diff);
                this.OnFinish();
                LogEventBuilder.Log(null, callMember);
            }
            catch (Exception)
            {
                // A failure while finishing goes only to the Unity console and is never rethrown
                // to the caller.
                UnityEngine.Debug.LogWarning("Duration metric problem");
            }
        }

        public void AddPayloadParam<T>(string name, T value)
        {
            this.LogEventBuilder.Property(name, value);
        }

        protected virtual void OnFinish()
        {
        }
    }
}
