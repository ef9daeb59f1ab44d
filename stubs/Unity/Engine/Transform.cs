// Stand-in for Unity's engine: Transform, the parent/child hierarchy with local position, rotation and scale and the
// world values composed from them (TransformPoint and its inverse are exact for any nesting).
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class Transform : Component, IEnumerable
    {
        internal Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 lp;
        internal Quaternion lr = Quaternion.identity;
        internal Vector3 ls = Vector3.one;

        // RectTransform derives its local position from anchors; plain transforms store it.
        internal virtual Vector3 LocalPos { get => lp; set => lp = value; }
        internal virtual Vector3 LocalScale { get => ls; set => ls = value; }

        public Vector3 localPosition { get => LocalPos; set => LocalPos = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => LocalScale; set => LocalScale = value; }
        public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentValue == null ? LocalPos : parentValue.TransformPoint(LocalPos);
            set => LocalPos = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentValue == null ? lr : parentValue.rotation * lr;
            set => lr = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 lossyScale => parentValue == null ? LocalScale : Vector3.Scale(parentValue.lossyScale, LocalScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = LocalPos + lr * Vector3.Scale(LocalScale, p);
            return parentValue == null ? local : parentValue.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var inParent = parentValue == null ? p : parentValue.InverseTransformPoint(p);
            var s = LocalScale;
            var v = Quaternion.Inverse(lr) * (inParent - LocalPos);
            return new Vector3(s.x != 0 ? v.x / s.x : 0, s.y != 0 ? v.y / s.y : 0, s.z != 0 ? v.z / s.z : 0);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            var dir = worldPosition - position;
            if (dir.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(dir, worldUp);
        }

        // ---- hierarchy ----

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.parentValue != null) t = t.parentValue; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentValue) return;
            if (parent != null && (parent == this || parent.IsChildOf(this)))
            {
                Debug.LogError("Cannot make a transform a child of itself or of its own child: " + name);
                return;
            }
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            bool wasActive = gameObject.activeInHierarchy;
            Engine.Reparent(this, parent);
            if (worldPositionStays)
            {
                rotation = wr;
                var ps = parent == null ? Vector3.one : parent.lossyScale;
                LocalScale = new Vector3(ps.x != 0 ? ws.x / ps.x : 0, ps.y != 0 ? ws.y / ps.y : 0, ps.z != 0 ? ws.z / ps.z : 0);
                position = wp;
            }
            OnParentChanged();
            if (wasActive != gameObject.activeInHierarchy) Engine.ActivationChanged(gameObject, !wasActive);
        }

        internal virtual void OnParentChanged() { }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.parentValue) if (t == parent) return true;
            return false;
        }

        /// <summary>A child by name, or by path "a/b" through children.</summary>
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }

        public int GetSiblingIndex() => parentValue != null ? parentValue.children.IndexOf(this) : Engine.RootList(this).IndexOf(gameObject);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetSiblingIndex(int index)
        {
            if (parentValue != null) Move(parentValue.children, this, index);
            else { var roots = Engine.RootList(this); if (roots != null) Move(roots, gameObject, index); }
        }

        static void Move<T>(List<T> list, T item, int index)
        {
            Engine.HierarchyVersion++;
            list.Remove(item);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), item);
        }

        /// <summary>
        /// Enumerates a copy of the children taken when enumeration starts. Unity walks the live
        /// list by index, so reparenting during a loop behaves differently.
        /// </summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }
}
