// Stand-in for Unity's engine: Component, Behaviour and MonoBehaviour. Messages (Awake, OnEnable, Start, Update,
// LateUpdate, OnDisable, OnDestroy, OnApplicationQuit) are found by name through reflection and called by
// UnityEngine.StandIn.Engine in Unity's order; coroutines run in the same loop.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        internal bool awoken;              // Awake has run (an object never activated gets no OnDestroy)

        public override string name { get => gameObject != null ? gameObject.name : base.name; set { if (gameObject != null) gameObject.name = value; else base.name = value; } }
        /// <summary>
        /// A tag that is not defined just gives false here, unlike Unity, which reports an
        /// undefined tag as an error.
        /// </summary>
        public bool CompareTag(string tag) => gameObject.tag == tag;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);

        public override string ToString() => name + " (" + GetType().FullName + ")";

        internal override void DestroyObject() => Engine.DestroyComponent(this);
    }

    public partial class Behaviour : Component
    {
        internal bool enabledValue = true;
        internal bool onEnableCalled;     // OnEnable ran and OnDisable has not yet

        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (enabledValue == value) return;
                enabledValue = value;
                Engine.EnabledChanged(this);
            }
        }

        public bool isActiveAndEnabled => enabledValue && gameObject != null && gameObject.activeInHierarchy && awoken;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            coroutines.Add(c);
            Engine.StartCoroutine(c);
            return c;
        }

        public void StopAllCoroutines() { foreach (var c in coroutines.ToArray()) c.Stop(); }
    }
}
