// Stand-in for the engine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour): plain state for the plug-in's code; not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    /// <summary>Stand-in for RequireComponent: AddComponent adds the named components first (a RectTransform replaces the Transform).</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public class Object
    {
        private static int _nextId;
        // Objects that are neither GameObjects nor Components (textures, sprites, clips, scriptable objects).
        internal static readonly List<Object> Assets = new();
        // Objects waiting for the end of the frame to be destroyed.
        internal static readonly List<Object> PendingDestroy = new();

        private int _id = --_nextId;
        private string _name = "";
        internal bool destroyed;

        public Object()
        {
            if (!(this is GameObject) && !(this is Component)) Assets.Add(this);
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);

        public static void Destroy(Object obj)
        {
            // A Transform is ignored without a message here, unlike Unity, which logs an error
            // that a Transform component cannot be destroyed.
            if (IsNull(obj) || obj is Transform) return;
            if (!PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj) || obj is Transform) return;
            PendingDestroy.Remove(obj);
            switch (obj)
            {
                case GameObject go: go.DestroyTree(); break;
                case Component c: c.gameObject?.RemoveComponent(c); break;
                default: obj.destroyed = true; Assets.Remove(obj); break;
            }
        }

        internal static void ProcessPendingDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                var o = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                DestroyImmediate(o);
            }
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Here any object marks its root with no warning, unlike Unity, which applies
            // DontDestroyOnLoad only to root game objects and warns for others.
            if (go != null) go.transform.root.gameObject.dontDestroyOnLoad = true;
        }

        // Live objects of a type: components and game objects of the scene (inactive ones on request), then assets.
        internal static List<Object> FindAll(Type type, bool includeInactive)
        {
            var found = new List<Object>();
            foreach (var go in GameObject.All)
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) found.Add(go);
                foreach (var c in go.components)
                    if (!c.destroyed && type.IsInstanceOfType(c)) found.Add(c);
            }
            foreach (var a in Assets)
                if (!a.destroyed && type.IsInstanceOfType(a)) found.Add(a);
            return found;
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindAll(typeof(T), false).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindAll(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => FindAll(type, false).ToArray();

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Clone(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => Clone(original, parent, false, position, rotation);

        private static T Clone<T>(T original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                // An asset copy is a shallow MemberwiseClone, so reference fields such as lists
                // stay shared with the original, unlike Unity, which copies the serialized fields
                // into the new instance.
                var copy = (Object)original.MemberwiseClone();
                copy._id = --_nextId;
                copy.destroyed = false;
                copy.name = original.name + "(Clone)";
                Assets.Add(copy);
                return (T)copy;
            }
            var map = new Dictionary<Object, Object>();
            var clone = sourceGo.CloneTree(map);
            clone.name = sourceGo.name + "(Clone)";
            if (worldPositionStays && !position.HasValue)
            {
                position = sourceGo.transform.position;
                rotation = sourceGo.transform.rotation;
            }
            if (parent != null) clone.transform.SetParent(parent, false);
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            clone.CopyFieldsFrom(map);
            if (clone.activeInHierarchy) clone.Propagate(true);
            return (T)map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();

        internal readonly List<Component> components = new();
        private Transform _transform;
        private bool _active = true;
        internal bool dontDestroyOnLoad;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            _transform = new Transform();
            Attach(_transform);
            All.Add(this);
        }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        /// <summary>
        /// Any int is accepted here, unlike Unity, which logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, unlike Unity, which rejects tags not defined in
        /// the project. For such a tag, FindGameObjectsWithTag returns an empty array instead of
        /// throwing.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = _transform; t != null; t = t.parentInternal)
                    if (t.gameObject.destroyed || !t.gameObject._active) return false;
                return true;
            }
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
            => All.Where(g => !g.destroyed && g.activeInHierarchy && g.tag == tag).ToArray();

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (destroyed || componentType == null) return null;
            foreach (RequireComponent rc in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(rc.m_Type0) == null) AddComponent(rc.m_Type0);
            if (typeof(Transform).IsAssignableFrom(componentType))
                return componentType == typeof(RectTransform) && !(_transform is RectTransform) ? UseRectTransform() : null;
            var c = (Component)Activator.CreateInstance(componentType, true);
            Attach(c);
            if (activeInHierarchy) Activate(c);
            return c;
        }

        private RectTransform UseRectTransform()
        {
            var old = _transform;
            var rt = new RectTransform();
            rt.gameObject = this;
            rt.TakeOver(old);
            components[components.IndexOf(old)] = rt;
            _transform = rt;
            old.destroyed = true;
            return rt;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is Behaviour b) HostLoop.Register(b);
        }

        // Sends Awake (once) and OnEnable to a component of an object that is active in the hierarchy.
        private void Activate(Component c)
        {
            if (!(c is Behaviour b) || b.destroyed) return;
            if (!b.awoken)
            {
                b.awoken = true;
                HostLoop.Send(b, b.Messages.Awake);
            }
            if (b.enabled && !b.live && activeInHierarchy && !b.destroyed)
            {
                b.live = true;
                HostLoop.Send(b, b.Messages.OnEnable);
            }
        }

        private static void Deactivate(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (b is MonoBehaviour mb) mb.StopAllCoroutines();
            if (b.live)
            {
                b.live = false;
                HostLoop.Send(b, b.Messages.OnDisable);
            }
        }

        public void SetActive(bool value)
        {
            if (_active == value || destroyed) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was != activeInHierarchy) Propagate(!was);
        }

        // Walks this object and its active children after the hierarchy's activity changed.
        internal void Propagate(bool nowActive)
        {
            if (destroyed || activeInHierarchy != nowActive) return;
            foreach (var c in components.ToArray())
            {
                if (nowActive) { if (activeInHierarchy) Activate(c); }
                else Deactivate(c);
            }
            foreach (var child in _transform.children.ToArray())
                if (child.gameObject._active) child.gameObject.Propagate(nowActive);
        }

        internal void RemoveComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b)
            {
                Deactivate(b);
                if (b.awoken) HostLoop.Send(b, b.Messages.OnDestroy);
            }
            c.destroyed = true;
            components.Remove(c);
        }

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (var child in _transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in components.ToArray()) if (c is Behaviour b) Deactivate(b);
            foreach (var c in components.ToArray())
            {
                if (c is Behaviour b && b.awoken && !b.destroyed) HostLoop.Send(b, b.Messages.OnDestroy);
                c.destroyed = true;
            }
            _transform.parentInternal?.children.Remove(_transform);
            _transform.parentInternal = null;
            destroyed = true;
            All.Remove(this);
        }

        // Copies the object tree (components constructed, no messages sent yet); map gets original -> copy.
        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var copy = new GameObject(name) { layer = layer, tag = tag, hideFlags = hideFlags };
            copy._active = _active;
            map[this] = copy;
            if (_transform is RectTransform) copy.UseRectTransform();
            copy._transform.CopyFrom(_transform);
            map[_transform] = copy._transform;
            foreach (var c in components)
            {
                if (c is Transform) continue;
                var cc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(cc);
                map[c] = cc;
            }
            foreach (var child in _transform.children)
            {
                var cg = child.gameObject.CloneTree(map);
                cg._transform.parentInternal = copy._transform;
                copy._transform.children.Add(cg._transform);
                cg._transform.CopyFrom(child);
            }
            return copy;
        }

        // Shallow copy of the components' fields, references inside the copied tree pointing at the copies.
        internal void CopyFieldsFrom(Dictionary<Object, Object> map)
        {
            // All instance fields are copied, including private and non-serialized ones, unlike
            // Unity, which copies only serialized fields and leaves the rest at the values the
            // constructor gave.
            const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public
                | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly;
            foreach (var pair in map)
            {
                if (!(pair.Key is Component src) || src is Transform) continue;
                var dst = (Component)pair.Value;
                for (var t = src.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                    foreach (var f in t.GetFields(all))
                        if (!f.IsInitOnly || f.FieldType.IsValueType) f.SetValue(dst, Remap(f.GetValue(src), f.GetValue(dst), map));
                if (src is Behaviour sb) ((Behaviour)dst).enabledInternal = sb.enabled;
            }
        }

        // Values and engine objects are copied (objects of the tree mapped to their copies); the copy keeps
        // its own events, delegates and other instances its constructor made.
        private static object Remap(object value, object own, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var copy) ? copy : o;
                case string or ValueType: return value;
                case Array arr:
                    var na = (Array)arr.Clone();
                    for (int i = 0; i < na.Length; i++)
                        if (na.GetValue(i) is Object e && map.TryGetValue(e, out var c)) na.SetValue(c, i);
                    return na;
                // The copy keeps its own fresh event, so the original's persistent listeners are
                // dropped, unlike Unity, which copies an event's persistent listeners.
                case Events.UnityEventBase or Delegate: return own ?? (value is Delegate ? null : Activator.CreateInstance(value.GetType(), true));
                // A list or other object the copy's constructor made is kept as it is, so the
                // original's contents are not copied, unlike Unity, which copies serialized list
                // contents. If the constructor made none, the copy shares the original's instance.
                default: return own ?? value;
            }
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => !c.destroyed && c is T);
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();

        /// <summary>The objects above the searched one do not count: a hidden panel still finds its own labels.</summary>
        internal IEnumerable<Component> InChildren(bool includeInactive)
        {
            if (destroyed || (!includeInactive && !activeSelf)) yield break;
            foreach (var c in components.ToArray()) if (!c.destroyed) yield return c;
            foreach (var child in _transform.children.ToArray())
                foreach (var c in child.gameObject.InChildren(includeInactive)) yield return c;
        }

        internal IEnumerable<Component> InParent(bool includeInactive)
        {
            for (var t = _transform; t != null; t = t.parentInternal)
            {
                var go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (var c in go.components.ToArray()) if (!c.destroyed) yield return c;
            }
        }

        public Component GetComponentInChildren(Type type, bool includeInactive) => InChildren(includeInactive).FirstOrDefault(type.IsInstanceOfType);
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)InChildren(includeInactive).FirstOrDefault(c => c is T);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => InChildren(includeInactive).OfType<T>().ToArray();
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)InParent(includeInactive).FirstOrDefault(c => c is T);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set { if (gameObject != null) gameObject.name = value; else base.name = value; }
        }

        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledInternal = true;
        internal bool awoken, live, started;
        private Messages _messages;
        internal Messages Messages => _messages ??= Messages.For(GetType());

        public bool enabled
        {
            get => enabledInternal;
            set
            {
                if (enabledInternal == value) return;
                enabledInternal = value;
                if (destroyed || gameObject == null || !awoken || !gameObject.activeInHierarchy) return;
                if (value && !live) { live = true; HostLoop.Send(this, Messages.OnEnable); }
                else if (!value && live) { live = false; HostLoop.Send(this, Messages.OnDisable); }
            }
        }

        public bool isActiveAndEnabled => enabledInternal && live && !destroyed && gameObject != null && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null || destroyed || gameObject == null || !gameObject.activeInHierarchy)
            {
                Console.Error.WriteLine("Coroutine couldn't be started because the game object '" + name + "' is inactive or destroyed.");
                return null;
            }
            var co = new Coroutine(this, routine);
            HostLoop.Coroutines.Add(co);
            co.Advance();
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (!ReferenceEquals(routine, null) && routine.owner == this) routine.done = true;
        }

        public void StopAllCoroutines()
        {
            foreach (var co in HostLoop.Coroutines) if (co.owner == this) co.done = true;
        }
    }

    public class ScriptableObject : Object { }

    public class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll(typeof(T), true).Cast<T>().ToArray();
    }
}
