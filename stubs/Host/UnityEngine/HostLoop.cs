// Stand-in for the engine's player loop, Time and coroutines: a frame loop that the example and tests drive; not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Stand-in only: runs frames (Start, Update, coroutines, LateUpdate, OnGUI, end of frame).</summary>
    public static class HostLoop
    {
        internal static readonly List<Behaviour> Behaviours = new();
        internal static readonly List<Coroutine> Coroutines = new();

        /// <summary>Raised at the end of every frame, after pending destroys (per-frame resets hook here).</summary>
        public static event Action EndOfFrame;

        public static void Step(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            Behaviours.RemoveAll(b => b.destroyed);
            var list = Behaviours.ToArray();
            foreach (var b in list)
                if (!b.started && b.isActiveAndEnabled)
                {
                    b.started = true;
                    Send(b, b.Messages.Start);
                }
            Each(list, m => m.Update);
            Coroutines.RemoveAll(c => c.done);
            foreach (var co in Coroutines.ToArray())
            {
                if (co.done) continue;
                if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) co.done = true;
                else if (co.Ready()) co.Advance();
            }
            Each(list, m => m.LateUpdate);
            GUI.Drawn.Clear();
            Each(list, m => m.OnGUI);
            Guard(Rendering.RenderPipelineManager.RenderCameras);
            Object.ProcessPendingDestroys();
            EndOfFrame?.Invoke();
        }

        private static void Each(Behaviour[] list, Func<Messages, MethodInfo> pick)
        {
            foreach (var b in list)
            {
                var m = pick(b.Messages);
                if (m != null && b.started && b.isActiveAndEnabled) Send(b, m);
            }
        }

        private static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e) { Report(e); }
        }

        internal static void Register(Behaviour b)
        {
            if (b is MonoBehaviour) Behaviours.Add(b);
        }

        internal static void Send(Behaviour target, MethodInfo message)
        {
            if (message == null) return;
            try
            {
                var r = message.Invoke(target, null);
                if (r is IEnumerator e && target is MonoBehaviour mb && message.Name == "Start") mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        }

        internal static void Report(Exception e)
        {
            // This stub writes a thrown exception to standard error; Unity logs it to its console.
            // In both, the frame goes on with the next behaviour.
            Console.Error.WriteLine(e);
        }

        internal static void SendToAll(string message)
        {
            foreach (var b in Behaviours.ToArray())
                if (!b.destroyed) Send(b, Messages.Find(b.GetType(), message));
        }
    }

    // The engine messages a MonoBehaviour type declares (any visibility, inherited included).
    internal sealed class Messages
    {
        private static readonly Dictionary<Type, Messages> Cache = new();
        public MethodInfo Awake, OnEnable, OnDisable, Start, Update, LateUpdate, OnGUI, OnDestroy;

        public static Messages For(Type t)
        {
            if (Cache.TryGetValue(t, out var m)) return m;
            m = new Messages();
            if (typeof(MonoBehaviour).IsAssignableFrom(t))
            {
                m.Awake = Find(t, "Awake"); m.OnEnable = Find(t, "OnEnable"); m.OnDisable = Find(t, "OnDisable");
                m.Start = Find(t, "Start"); m.Update = Find(t, "Update"); m.LateUpdate = Find(t, "LateUpdate");
                m.OnGUI = Find(t, "OnGUI"); m.OnDestroy = Find(t, "OnDestroy");
            }
            return Cache[t] = m;
        }

        internal static MethodInfo Find(Type t, string name)
        {
            for (var c = t; c != null && c != typeof(MonoBehaviour); c = c.BaseType)
            {
                var mi = c.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (mi != null) return mi;
            }
            return null;
        }
    }

    public class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        /// <summary>
        /// In this stub, real time is the sum of the dt values passed to Step; Unity reads a real
        /// clock that runs on even when frames stall.
        /// </summary>
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        public static double realtimeSinceStartupAsDouble { get; private set; }
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            realtimeSinceStartupAsDouble += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _seconds;
        private double _until = -1;
        public WaitForSecondsRealtime(float time) { _seconds = time; }

        public override bool keepWaiting
        {
            get
            {
                if (_until < 0) _until = Time.realtimeSinceStartupAsDouble + _seconds;
                if (Time.realtimeSinceStartupAsDouble < _until) return true;
                _until = -1;
                return false;
            }
        }
    }

    public class AsyncOperation : YieldInstruction
    {
        public virtual bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal bool done;
        private readonly Stack<IEnumerator> _stack = new();
        private int _readyFrame;
        private float _resumeAt = -1f;
        private object _waitOn;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            _stack.Push(routine);
        }

        internal bool Ready()
        {
            if (Time.frameCount < _readyFrame) return false;
            if (_resumeAt >= 0f && Time.time < _resumeAt) return false;
            if (_waitOn is Coroutine c && !c.done) return false;
            if (_waitOn is AsyncOperation op && !op.isDone) return false;
            return true;
        }

        // Runs the routine up to its next wait; a yielded IEnumerator is run nested.
        internal void Advance()
        {
            _waitOn = null;
            _resumeAt = -1f;
            while (!done)
            {
                var top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { done = true; HostLoop.Report(e); return; }
                if (done) return;
                if (!moved)
                {
                    _stack.Pop();
                    if (_stack.Count == 0) done = true;
                    continue;
                }
                var y = top.Current;
                _readyFrame = Time.frameCount + 1;
                switch (y)
                {
                    case WaitForSeconds w: _resumeAt = Time.time + w.seconds; return;
                    case Coroutine or AsyncOperation: _waitOn = y; return;
                    case IEnumerator e: _stack.Push(e); continue;
                    default: return;
                }
            }
        }
    }
}
