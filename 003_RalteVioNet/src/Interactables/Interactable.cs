using System;
using System.Collections.Generic;
using UnityEngine;

namespace RalteVio.Net.Interactables
{
    /// <summary>
    /// Точка взаимодействия (дверь, кран, смыв, выключатель). Состояние живёт в
    /// <see cref="InteractablesNet"/> по ключу; компонент только читает его и сообщает об изменениях.
    /// </summary>
    public sealed class Interactable : MonoBehaviour
    {
        /// <summary>
        /// Every Interactable that has woken or been bound, active or not; callers skip inactive
        /// ones themselves.
        /// </summary>
        static readonly List<Interactable> all = new List<Interactable>();
        public static IReadOnlyList<Interactable> All => all;

        /// <summary>Raised once per Bind, so views can attach to newly keyed items.</summary>
        public static event Action<Interactable> Bound;

        static readonly RaycastHit[] sightHits = new RaycastHit[16];

        public InteractAction action;
        [Tooltip("Точка, к которой подходят и куда смотрят; пусто — сам объект.")]
        public Transform point;
        [Tooltip("Корень предмета: его коллайдеры не закрывают обзор.")]
        public Transform ownerRoot;
        [SerializeField] float maxDistance = 1.6f;

        /// <summary>Server-only extra check: (sender, next value) → refusal code or null.</summary>
        public Func<ulong, byte, string> ServerValidate;
        /// <summary>Run on this client for action Local; nothing goes to the server.</summary>
        public Action<Interactable> LocalAction;

        /// <summary>(item, initial): initial is true for the call made by Bind.</summary>
        public event Action<Interactable, bool> Changed;

        public InteractKey Key { get; private set; }
        public bool HasKey => Key.IsValid;
        public Transform OwnerRoot => ownerRoot != null ? ownerRoot : transform;
        public Vector3 Point => point != null ? point.position : transform.position;
        public float MaxDistance => maxDistance;
        public byte DefaultValue => InteractRules.DefaultValue(action);
        public bool IsOn => Value != 0;
        public bool Busy => InteractRules.IsBusy(action, Value);
        byte Value => InteractablesNet.GetValue(Key, DefaultValue);

        public string Prompt
        {
            get
            {
                switch (action)
                {
                    case InteractAction.Door: return IsOn ? "E — закрыть дверь" : "E — открыть дверь";
                    case InteractAction.Water: return IsOn ? "E — закрыть кран" : "E — открыть кран";
                    case InteractAction.Light: return IsOn ? "E — выключить свет" : "E — включить свет";
                    case InteractAction.Flush: return Busy ? "Вода стекает…" : "E — смыть";
                    default: return "E — использовать";
                }
            }
        }

        void Awake()
        {
            if (!all.Contains(this)) all.Add(this);
        }

        void OnDestroy()
        {
            all.Remove(this);
        }

        public void Bind(InteractKey key)
        {
            // An item bound while its object was inactive has not woken yet, so it is registered
            // here too.
            if (!all.Contains(this)) all.Add(this);
            Key = key;
            Bound?.Invoke(this);
            Changed?.Invoke(this, true);
        }

        /// <summary>
        /// True when nothing solid lies between the eye and Point. The item's own colliders, avatars
        /// and triggers do not block.
        /// </summary>
        public bool HasLineOfSight(Vector3 eye)
        {
            Vector3 delta = Point - eye;
            float dist = delta.magnitude;
            if (dist < 0.01f) return true;
            Transform root = OwnerRoot;
            int hits = Physics.RaycastNonAlloc(eye, delta / dist, sightHits, dist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            bool clear = true;
            for (int i = 0; i < hits; i++)
            {
                Collider c = sightHits[i].collider;
                sightHits[i] = default;
                if (!clear || c == null || c is CharacterController) continue;
                if (c.transform.IsChildOf(root) || c.GetComponentInParent<PlayerAvatar>() != null) continue;
                clear = false;
            }
            return clear;
        }

        /// <summary>
        /// The item with this key closest to the feet, or null. Inactive items are skipped.
        /// </summary>
        public static Interactable FindNearest(InteractKey key, Vector3 feet)
        {
            Interactable best = null;
            float bestSq = float.MaxValue;
            for (int i = 0; i < all.Count; i++)
            {
                var it = all[i];
                if (it == null || !it.isActiveAndEnabled || !it.Key.Equals(key)) continue;
                float sq = (it.Point - feet).sqrMagnitude;
                if (sq < bestSq) { bestSq = sq; best = it; }
            }
            return best;
        }

        /// <summary>Raises Changed(initial: false) on every item bound to the key.</summary>
        public static void NotifyKey(InteractKey key)
        {
            for (int i = 0; i < all.Count; i++)
            {
                var it = all[i];
                if (it != null && it.Key.Equals(key)) it.Changed?.Invoke(it, false);
            }
        }
    }
}
