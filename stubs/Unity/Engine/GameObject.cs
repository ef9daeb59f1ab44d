// Stand-in for Unity's engine: GameObject, a named node holding a Transform and components, with tag, layer and active
// state. Components added to an active object get Awake and OnEnable at once (UnityEngine.StandIn.Engine runs them).
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true;
        internal Engine.SceneData sceneData;   // the scene this object (and its tree) lives in; null for a placeholder asset

        public Transform transform { get; internal set; }
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = typeof(Transform);
            foreach (var t in components) if (typeof(Transform).IsAssignableFrom(t)) transformType = t;
            Engine.Created(this, transformType);
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            bool was = activeInHierarchy;
            activeSelfValue = value;
            if (was != activeInHierarchy) Engine.ActivationChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType) => Engine.AddComponent(this, componentType);

        public T GetComponent<T>()
        {
            // A T that is neither a Component type nor an interface just gives default in this
            // stub, unlike Unity, which throws an ArgumentException.
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>() { var list = new List<T>(); GetComponents(list); return list.ToArray(); }
        public void GetComponents<T>(List<T> results) { results.Clear(); foreach (var c in components) if (c is T t) results.Add(t); }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.children)
            {
                var found = child.gameObject.GetComponentInChildren<T>(includeInactive);
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                foreach (var c in go.components) if (c is T t) results.Add(t);
                foreach (var child in go.transform.children) Walk(child.gameObject);
            }
            results.Clear();
            Walk(this);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var own = t.gameObject.GetComponent<T>();
                if (own != null) return own;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                foreach (var c in t.gameObject.components) if (c is T x) list.Add(x);
            }
            return list.ToArray();
        }

        /// <summary>An active object by name, or by path "a/b" from a root.</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string first = name.TrimStart('/');
            int slash = first.IndexOf('/');
            foreach (GameObject go in Engine.FindAll(typeof(GameObject), false))
            {
                if (slash < 0) { if (go.name == first) return go; continue; }
                if (go.transform.parent == null && go.name == first.Substring(0, slash))
                {
                    var t = go.transform.Find(first.Substring(slash + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
            }
            return null;
        }

        internal override void DestroyObject() => Engine.DestroyTree(this);
    }
}
