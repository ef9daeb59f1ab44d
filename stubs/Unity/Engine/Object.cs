// Stand-in for Unity's engine: the base of every engine object. A destroyed object compares equal to null, as in Unity.
// Instantiate clones a GameObject tree with its components and their fields; Destroy takes effect at the end of the
// frame (see UnityEngine.StandIn.Engine), DestroyImmediate at once.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public partial class Object
    {
        static int lastId;
        readonly int instanceId = ++lastId;

        string objectName;
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        internal bool destroyed;

        public int GetInstanceID() => instanceId;

        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !a, bNull = !b;
            if (aNull || bNull) return aNull == bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !this;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        /// <summary>
        /// Returns only the name, unlike Unity, whose ToString appends the type in parentheses
        /// after the name.
        /// </summary>
        public override string ToString() => name;

        // ---- lifetime ----

        public static void Destroy(Object obj) { if (obj) Engine.QueueDestroy(obj, 0); }
        public static void DestroyImmediate(Object obj) { if (obj) Engine.DestroyNow(obj); }

        /// <summary>Assets and other non-scene objects just become null; GameObject and Component override this.</summary>
        internal virtual void DestroyObject() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            // A child object or a component on one is kept by moving its whole root tree. Unity
            // applies DontDestroyOnLoad only to root objects and warns for any other object.
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go) Engine.MoveToDontDestroy(go.transform.root.gameObject);
        }

        // ---- cloning ----

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays);

        static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)original.MemberwiseClone();
                copy.name = original.name + "(Clone)";
                copy.AfterMemberwiseClone();
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var root = Engine.CloneTree(source, map);
            root.name = source.name + "(Clone)";
            var t = root.transform;
            if (parent != null) t.SetParent(parent, worldPositionStays);
            Engine.WakeTree(root);
            return map[original];
        }

        /// <summary>Called on a memberwise copy of a non-scene object (mesh, material, …) to copy what must not be shared.</summary>
        internal virtual void AfterMemberwiseClone() { }

        // ---- finding ----

        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            foreach (var o in Engine.FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) return (T)o;
            return null;
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            var list = new List<T>();
            foreach (var o in Engine.FindAll(typeof(T), findObjectsInactive == FindObjectsInactive.Include)) list.Add((T)o);
            if (sortMode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return list.ToArray();
        }
    }
}
