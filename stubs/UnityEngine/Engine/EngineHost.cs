// Part of the stand-in for the Unity engine (UnityEngine.dll), because Unity cannot run here.
// The frame loop the host drives (EngineHost), the lifecycle messages, coroutines, Time, Awaitable
// and the main-thread SynchronizationContext.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
    public static class EngineHost
    {
        private static readonly ConcurrentQueue<Action> Queue = new ConcurrentQueue<Action>();
        private static MainThreadContext context;

        internal static int MainThreadId = -1;
        internal static bool IsMainThread => Environment.CurrentManagedThreadId == MainThreadId;

        // Runs once per frame between Start and Update (the UI Toolkit scheduler hooks in here).
        public static event Action BeforeUpdate;

        public static bool QuitRequested => Application.quitRequested;

        // Installs the main-thread SynchronizationContext on the calling thread and resets Time.
        public static void Init()
        {
            MainThreadId = Environment.CurrentManagedThreadId;
            context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(context);
            Time.Reset();
        }

        // Runs the action on the main thread in the next frame.
        public static void Post(Action action)
        {
            Queue.Enqueue(action);
        }

        public static void SetKey(KeyCode key, bool down)
        {
            Input.SetKey(key, down);
        }

        // Moves the mouse to position (pixels, origin bottom-left as in Unity); a button < 0 only moves.
        public static void SetMouse(Vector3 position, int button, bool down)
        {
            Input.SetMouse(position, button, down);
        }

        public static void Frame()
        {
            if (context != null && SynchronizationContext.Current != context)
            {
                SynchronizationContext.SetSynchronizationContext(context);
            }

            Time.Advance();

            for (int n = Queue.Count; n > 0 && Queue.TryDequeue(out var action); n--)
            {
                Lifecycle.Guard(action);
            }

            foreach (var mb in Lifecycle.Behaviours.ToList())
            {
                if (!mb.started && mb.enableCalled && !mb.destroyed)
                {
                    mb.started = true;
                    if (Lifecycle.Invoke(mb, "Start") is IEnumerator routine && mb.isActiveAndEnabled)
                    {
                        mb.StartCoroutine(routine);
                    }
                }
            }

            if (BeforeUpdate != null)
            {
                Lifecycle.Guard(BeforeUpdate);
            }

            // No FixedUpdate message is sent and no fixed-step loop runs here, while Unity calls
            // FixedUpdate on its own fixed timestep.
            Lifecycle.Broadcast("Update");
            Lifecycle.RunCoroutines(false);
            Lifecycle.Broadcast("LateUpdate");
            // OnGUI is sent once a frame here, with no separate layout, repaint or input events,
            // whereas Unity calls it at least twice a frame, once for each GUI event.
            Lifecycle.Broadcast("OnGUI");
            GUILayout.EndFrame();
            Lifecycle.RunCoroutines(true);
            Lifecycle.FlushDestroyed();
            Input.EndFrame();
        }

        private sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                Queue.Enqueue(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread)
                {
                    d(state);
                    return;
                }

                using (var done = new ManualResetEventSlim())
                {
                    Queue.Enqueue(() =>
                    {
                        try
                        {
                            d(state);
                        }
                        finally
                        {
                            done.Set();
                        }
                    });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    // Scene bookkeeping and the messages Unity sends to scripts, found by reflection on public and
    // non-public instance methods of the concrete class and its bases.
    internal static class Lifecycle
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static readonly ConcurrentDictionary<(Type, string), MethodInfo> Methods = new ConcurrentDictionary<(Type, string), MethodInfo>();

        private static MethodInfo FindMethod(Type type, string name) => Methods.GetOrAdd((type, name), key =>
        {
            for (var t = key.Item1; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
            {
                var m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == key.Item2 && !x.IsGenericMethod && x.GetParameters().Length <= 1);
                if (m != null)
                {
                    return m;
                }
            }

            return null;
        });

        internal static object Invoke(Object target, string name, params object[] args)
        {
            var method = FindMethod(target.GetType(), name);
            if (method == null || method.GetParameters().Length != args.Length)
            {
                return null;
            }

            try
            {
                return method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        internal static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal static void Awake(MonoBehaviour mb)
        {
            if (!mb.awoken && !mb.destroyed)
            {
                mb.awoken = true;
                Invoke(mb, "Awake");
            }
        }

        internal static void UpdateEnabled(MonoBehaviour mb)
        {
            bool live = !mb.destroyed && mb.enabled && mb.awoken && mb.gameObject.activeInHierarchy;
            if (live && !mb.enableCalled)
            {
                mb.enableCalled = true;
                Invoke(mb, "OnEnable");
            }
            else if (!live)
            {
                Disable(mb);
            }
        }

        internal static void Disable(MonoBehaviour mb)
        {
            if (mb.enableCalled)
            {
                mb.enableCalled = false;
                Invoke(mb, "OnDisable");
            }
        }

        // Brings a hierarchy's scripts in line with its active state: Awake, OnEnable, OnDisable.
        internal static void UpdateActivation(GameObject go)
        {
            if (go == null || go.destroyed)
            {
                return;
            }

            bool active = go.activeInHierarchy;
            foreach (var mb in go.ComponentList.OfType<MonoBehaviour>().ToList())
            {
                if (active)
                {
                    Awake(mb);
                }

                UpdateEnabled(mb);
                if (!active)
                {
                    mb.StopAllCoroutines();
                }
            }

            foreach (Transform child in go.transform)
            {
                UpdateActivation(child.gameObject);
            }
        }

        internal static void Broadcast(string message, params object[] args)
        {
            foreach (var mb in Behaviours.ToList())
            {
                if (mb.started && mb.enableCalled && !mb.destroyed)
                {
                    Invoke(mb, message, args);
                }
            }
        }

        internal static void RunCoroutines(bool endOfFrame)
        {
            foreach (var mb in Behaviours.ToList())
            {
                foreach (var c in mb.coroutines.ToList())
                {
                    c.Step(endOfFrame);
                }
            }
        }

        internal static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                var batch = PendingDestroy.ToList();
                PendingDestroy.Clear();
                foreach (var obj in batch)
                {
                    if (!obj.destroyed)
                    {
                        if (obj is GameObject go)
                        {
                            DisableHierarchy(go);
                        }

                        obj.DestroyNow();
                    }
                }
            }
        }

        // OnDisable for the whole hierarchy first, then OnDestroy (as Unity does).
        private static void DisableHierarchy(GameObject go)
        {
            foreach (var mb in go.ComponentList.OfType<MonoBehaviour>().ToList())
            {
                Disable(mb);
            }

            foreach (Transform child in go.transform)
            {
                DisableHierarchy(child.gameObject);
            }
        }
    }

    public class YieldInstruction
    {
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset()
        {
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;

        public WaitUntil(Func<bool> predicate)
        {
            this.predicate = predicate;
        }

        public override bool keepWaiting => !predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        private static readonly object NextFrame = new object();
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private object waitFor;
        private int yieldFrame;
        private float resumeTime;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        internal void Stop()
        {
            done = true;
            owner.coroutines.Remove(this);
        }

        private bool Ready(bool endOfFrame)
        {
            switch (waitFor)
            {
                case null:
                    return !endOfFrame;
                case WaitForEndOfFrame _:
                    return endOfFrame;
                case WaitForSeconds _:
                    return !endOfFrame && Time.time >= resumeTime;
                case Coroutine other:
                    return !endOfFrame && other.done;
                case AsyncOperation op:
                    return !endOfFrame && op.isDone;
                default:
                    return !endOfFrame && Time.frameCount > yieldFrame;
            }
        }

        internal void Step(bool endOfFrame)
        {
            if (done || !Ready(endOfFrame))
            {
                return;
            }

            while (!done)
            {
                var top = stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Stop();
                    return;
                }

                if (!moved)
                {
                    stack.Pop();
                    if (stack.Count == 0)
                    {
                        Stop();
                    }

                    continue;
                }

                object current = top.Current;
                if (current is IEnumerator nested)
                {
                    stack.Push(nested);
                    continue;
                }

                yieldFrame = Time.frameCount;
                waitFor = current ?? NextFrame;
                if (current is WaitForSeconds wait)
                {
                    resumeTime = Time.time + wait.Seconds;
                }

                return;
            }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> m_Completed;
        private volatile bool m_IsDone;

        /// <summary>
        /// Only isDone and completed are offered; Unity's AsyncOperation also has progress,
        /// priority and allowSceneActivation.
        /// </summary>
        public bool isDone => m_IsDone;

        // As in Unity, a handler added after completion is called at once.
        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_IsDone)
                {
                    value(this);
                }
                else
                {
                    m_Completed += value;
                }
            }
            remove => m_Completed -= value;
        }

        // Marks the operation done and raises completed on the main thread.
        internal void Complete()
        {
            m_IsDone = true;
            EngineHost.Post(() =>
            {
                var handlers = m_Completed;
                m_Completed = null;
                handlers?.Invoke(this);
            });
        }
    }

    public static class Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double lastFrame;

        public static float time { get; private set; }
        /// <summary>
        /// This stub has no timeScale, so unscaledTime and unscaledDeltaTime always equal time and
        /// deltaTime; in Unity they differ whenever Time.timeScale is not 1.
        /// </summary>
        public static float unscaledTime => time;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime => deltaTime;
        public static int frameCount { get; private set; }
        /// <summary>
        /// The clock starts when the Time class initializes and Reset does not restart it, so this
        /// counts from then and keeps running across Init, not from application startup as in
        /// Unity.
        /// </summary>
        public static float realtimeSinceStartup => (float)Clock.Elapsed.TotalSeconds;

        internal static void Reset()
        {
            time = 0;
            deltaTime = 0;
            frameCount = 0;
            lastFrame = Clock.Elapsed.TotalSeconds;
        }

        internal static void Advance()
        {
            double now = Clock.Elapsed.TotalSeconds;
            deltaTime = frameCount == 0 ? 0.02f : (float)Math.Min(now - lastFrame, 1.0 / 3.0);
            lastFrame = now;
            time += deltaTime;
            frameCount++;
        }
    }

    // Awaitable thread hops of Unity 2023+: MainThreadAsync, BackgroundThreadAsync, NextFrameAsync.
    public class Awaitable
    {
        private enum Kind
        {
            MainThread,
            BackgroundThread,
            NextFrame
        }

        private readonly Kind kind;
        private readonly CancellationToken token;

        private Awaitable(Kind kind, CancellationToken token)
        {
            this.kind = kind;
            this.token = token;
        }

        /// <summary>
        /// Only these three factories exist here; Unity's Awaitable also offers
        /// WaitForSecondsAsync, EndOfFrameAsync and FromAsyncOperation.
        /// </summary>
        public static Awaitable MainThreadAsync() => new Awaitable(Kind.MainThread, default);
        public static Awaitable BackgroundThreadAsync() => new Awaitable(Kind.BackgroundThread, default);
        public static Awaitable NextFrameAsync(CancellationToken cancellationToken = default) => new Awaitable(Kind.NextFrame, cancellationToken);

        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : INotifyCompletion
        {
            private readonly Awaitable owner;

            internal Awaiter(Awaitable owner)
            {
                this.owner = owner;
            }

            public bool IsCompleted => owner.kind switch
            {
                Kind.MainThread => EngineHost.IsMainThread,
                Kind.BackgroundThread => !EngineHost.IsMainThread,
                _ => false
            };

            public void OnCompleted(Action continuation)
            {
                if (owner.kind == Kind.BackgroundThread)
                {
                    ThreadPool.QueueUserWorkItem(_ => continuation());
                }
                else
                {
                    EngineHost.Post(continuation);
                }
            }

            public void GetResult()
            {
                owner.token.ThrowIfCancellationRequested();
            }
        }
    }
}
