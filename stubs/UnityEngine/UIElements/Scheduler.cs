// Part of the stand-in for the Unity engine's UI Toolkit (UnityEngine.UIElements), written because Unity
// cannot run here. schedule.Execute(...): items run from UIElementsHost.Update (hooked to
// EngineHost.BeforeUpdate, i.e. once per frame) while their element is in a panel; time is
// UIElementsHost.NowMs.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Scheduler.Execute wraps the callback in a ScheduledItem, and Resume sets its due time to now
    /// plus any delay and adds it to the static Active list. Tick skips items whose element has no
    /// panel or that are not yet due. A due item is then either rescheduled one interval ahead, if
    /// Every was called, or paused, which removes it from Active. TimerState gives the callback the
    /// previous run time, or the scheduled start on the first run, together with now.
    /// </summary>
    public struct TimerState : IEquatable<TimerState>
    {
        public long start { get; set; }
        public long now { get; set; }
        public long deltaTime => now - start;

        public bool Equals(TimerState other) { return start == other.start && now == other.now; }
        public override bool Equals(object obj) { return obj is TimerState other && Equals(other); }
        public override int GetHashCode() { return HashCode.Combine(start, now); }
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    internal sealed class Scheduler : IVisualElementScheduler
    {
        private readonly VisualElement element;

        internal Scheduler(VisualElement element)
        {
            this.element = element;
        }

        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent)
        {
            var item = new ScheduledItem(element, timerUpdateEvent);
            item.Resume();
            return item;
        }

        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            return Execute(_ => updateEvent());
        }
    }

    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal static readonly List<ScheduledItem> Active = new List<ScheduledItem>();

        private readonly Action<TimerState> action;
        private long delayMs;
        private long intervalMs;
        private bool repeats;
        private long nextRunMs;
        private long lastRunMs = -1;

        internal ScheduledItem(VisualElement element, Action<TimerState> action)
        {
            this.element = element;
            this.action = action;
        }

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        public void Resume()
        {
            nextRunMs = UIElementsHost.NowMs + delayMs;
            if (!isActive)
            {
                isActive = true;
                Active.Add(this);
            }
        }

        public void Pause()
        {
            isActive = false;
            Active.Remove(this);
        }

        public void ExecuteLater(long delay)
        {
            delayMs = delay;
            Resume();
        }

        public IVisualElementScheduledItem Every(long interval)
        {
            intervalMs = interval;
            repeats = true;
            return this;
        }

        // Called once per frame for every active item.
        internal void Tick(long now)
        {
            if (element.panel == null || now < nextRunMs)
            {
                return;
            }
            var state = new TimerState { start = lastRunMs < 0 ? nextRunMs - delayMs : lastRunMs, now = now };
            lastRunMs = now;
            if (repeats)
            {
                nextRunMs = now + intervalMs;
            }
            else
            {
                Pause();
            }
            action(state);
        }
    }
}
