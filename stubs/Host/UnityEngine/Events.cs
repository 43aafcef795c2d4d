// Stand-in for the engine's UnityEvent and UnityAction: plain listener lists; not the real engine.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public abstract class UnityEventBase
    {
        private protected readonly List<Delegate> listeners = new();

        private protected void Add(Delegate call) { if (call != null) listeners.Add(call); }
        private protected void Remove(Delegate call) => listeners.Remove(call);
        private protected Delegate[] Snapshot() => listeners.ToArray();
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (UnityAction a in Snapshot()) a(); }
    }

    /// <summary>
    /// Unlike Unity's version, the one-argument event in this stub has no RemoveListener, so a
    /// listener cannot be taken off again.
    /// </summary>
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in Snapshot()) a(arg0); }
    }
}
