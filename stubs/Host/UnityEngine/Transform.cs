// Stand-in for the engine's Transform and RectTransform: a plain parent-child tree with local TRS; not the real engine.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform parentInternal;
        internal readonly List<Transform> children = new();
        internal Vector3 localPositionInternal;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        internal Transform() { }

        public Transform parent => parentInternal;
        public Transform root { get { var t = this; while (t.parentInternal != null) t = t.parentInternal; return t; } }
        public int childCount => children.Count;

        public virtual Vector3 localPosition { get => localPositionInternal; set => localPositionInternal = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }
        public Vector3 localEulerAngles { get => _localRotation.eulerAngles; set => _localRotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentInternal == null ? localPosition : parentInternal.TransformPoint(localPosition);
            set => localPosition = parentInternal == null ? value : parentInternal.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentInternal == null ? _localRotation : parentInternal.rotation * _localRotation;
            set => _localRotation = parentInternal == null ? value : Quaternion.Inverse(parentInternal.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        internal Vector3 lossyScale => parentInternal == null ? _localScale : Vector3.Scale(parentInternal.lossyScale, _localScale);

        public Vector3 TransformPoint(Vector3 position)
        {
            var v = _localRotation * Vector3.Scale(_localScale, position) + localPosition;
            return parentInternal == null ? v : parentInternal.TransformPoint(v);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            var v = parentInternal == null ? position : parentInternal.InverseTransformPoint(position);
            v = Quaternion.Inverse(_localRotation) * (v - localPosition);
            return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
        }
        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentInternal)) return;
            for (var p = parent; p != null; p = p.parentInternal) if (p == this) return;
            var go = gameObject;
            bool was = go.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            parentInternal?.children.Remove(this);
            parentInternal = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                var ps = parent == null ? Vector3.one : parent.lossyScale;
                _localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (was != go.activeInHierarchy) go.Propagate(!was);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void Rotate(Vector3 eulers) => _localRotation = _localRotation * Quaternion.Euler(eulers);
        public void Rotate(float xAngle, float yAngle, float zAngle) => Rotate(new Vector3(xAngle, yAngle, zAngle));

        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A root transform always reports 0 here, whereas Unity gives its index among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => parentInternal == null ? 0 : parentInternal.children.IndexOf(this);
        public void SetSiblingIndex(int index)
        {
            // Does nothing on a root transform, whereas Unity reorders it among the scene's root
            // objects.
            if (parentInternal == null) return;
            var list = parentInternal.children;
            list.Remove(this);
            list.Insert(Mathf.Clamp(index, 0, list.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parentInternal) if (ReferenceEquals(t, parent)) return true;
            return false;
        }

        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        /// <summary>
        /// Enumerates a copy of the child list, so reparenting or destroying children inside a
        /// foreach skips none; Unity walks the live list by index and can skip them.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        // Moves the tree links and local values of a replaced Transform to this one.
        internal virtual void TakeOver(Transform old)
        {
            parentInternal = old.parentInternal;
            if (parentInternal != null) parentInternal.children[parentInternal.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (var c in children) c.parentInternal = this;
            old.children.Clear();
            old.parentInternal = null;
            CopyFrom(old);
        }

        internal virtual void CopyFrom(Transform src)
        {
            localPositionInternal = src.localPositionInternal;
            _localRotation = src._localRotation;
            _localScale = src._localScale;
        }
    }

    public sealed class RectTransform : Transform
    {
        /// <summary>
        /// The root canvas size is fixed here, whereas in Unity a screen-space root canvas follows
        /// the actual screen resolution.
        /// </summary>
        internal const float RootWidth = 1920f, RootHeight = 1080f;
        private static readonly Vector2 Half = new(0.5f, 0.5f);

        public Vector2 anchorMin { get; set; } = Half;
        public Vector2 anchorMax { get; set; } = Half;
        public Vector2 pivot { get; set; } = Half;
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        public Vector2 offsetMin
        {
            get => new(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                var max = offsetMax;
                sizeDelta = max - value;
                anchoredPosition = new Vector2(value.x + sizeDelta.x * pivot.x, value.y + sizeDelta.y * pivot.y);
            }
        }
        public Vector2 offsetMax
        {
            get => new(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set
            {
                var min = offsetMin;
                sizeDelta = value - min;
                anchoredPosition = new Vector2(min.x + sizeDelta.x * pivot.x, min.y + sizeDelta.y * pivot.y);
            }
        }

        // A RectTransform without a RectTransform parent is a screen-filling root canvas (1920x1080).
        public Rect rect
        {
            get
            {
                float w = RootWidth, h = RootHeight;
                if (parentInternal is RectTransform p)
                {
                    var pr = p.rect;
                    w = pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                    h = pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                }
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        // The pivot's position relative to the parent's pivot, from the anchors and anchoredPosition.
        public override Vector3 localPosition
        {
            get
            {
                if (!(parentInternal is RectTransform p))
                    return new Vector3(pivot.x * RootWidth, pivot.y * RootHeight, localPositionInternal.z);
                var a = AnchorReference(p);
                return new Vector3(a.x + anchoredPosition.x, a.y + anchoredPosition.y, localPositionInternal.z);
            }
            set
            {
                localPositionInternal = value;
                if (parentInternal is RectTransform p)
                    anchoredPosition = new Vector2(value.x, value.y) - AnchorReference(p);
            }
        }

        private Vector2 AnchorReference(RectTransform p)
        {
            var pr = p.rect;
            return new Vector2(pr.xMin + pr.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x),
                pr.yMin + pr.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal override void CopyFrom(Transform src)
        {
            base.CopyFrom(src);
            if (!(src is RectTransform r)) return;
            anchorMin = r.anchorMin; anchorMax = r.anchorMax; pivot = r.pivot;
            sizeDelta = r.sizeDelta; anchoredPosition = r.anchoredPosition;
        }
    }

    // Screen space is the root canvas' space: a screen point is a world point on an overlay canvas.
    public sealed class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // Ignores cam and always returns true, treating the screen point as a world point;
            // Unity projects it through the camera onto the rectangle's plane and returns false
            // when that plane is not hit.
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, 0f));
            return true;
        }

        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
        {
            if (cam == null) return worldPoint;
            var v = cam.WorldToViewportPoint(worldPoint);
            return new Vector2(v.x * Screen.width, v.y * Screen.height);
        }
    }
}
