/*
 * Keeps one table of interaction states keyed by InteractKey. The server writes it and mirrors it
 * into a NetworkList, and each client rebuilds its copy of the table from that list. A client
 * calls Request, which either runs a local-only action at once or sends RequestRpc to the server.
 * ServerTryApply checks the request against the server's own scene and, if it passes, stores the
 * next value through ServerSet. On the server, Update sets values back to 0 after a per-action
 * delay and every 2 seconds drops state that has gone stale. Every change on either side passes
 * through Raise, which notifies Interactable and then the ValueChanged listeners.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using RalteVio.Shared;

namespace RalteVio.Net.Interactables
{
    /// <summary>
    /// 互动对象状态中心：NetworkList 同步 + Request/Denied RPC 服务端校验。
    /// 只装通用机制（请求 → 校验 → 应用 → 自动复位）。
    /// </summary>
    [DisallowMultipleComponent]
    public sealed partial class InteractablesNet : NetworkBehaviour
    {
        /// <summary>
        /// The table is static, so it can be read before an instance exists. Values that ServerSet
        /// stores before spawn stay here until OnNetworkSpawn copies them into States.
        /// </summary>
        private static readonly Dictionary<InteractKey, byte> values = new Dictionary<InteractKey, byte>();

        /// <summary>客户端直接读的状态表真相。</summary>
        public static byte GetValue(InteractKey key, byte fallback) =>
            values.TryGetValue(key, out byte v) ? v : fallback;

        public static InteractablesNet Instance { get; private set; }
        public static bool Ready => Instance != null && Instance.IsSpawned;
        public static event Action<InteractKey> ValueChanged;
        public static event Action<string> LocalDenied;

        /// <summary>服务端真正应用状态时触发（from = 设置者 clientId，MaxValue = 服务端自动）。</summary>
        public static event Action<InteractKey, ulong, byte> ServerApplied;

        /// <summary>
        /// The list is created in Awake so it exists before the object spawns. Only the server
        /// writes to it, and clients read it.
        /// </summary>
        public NetworkList<InteractEntry> States;

        private void Awake()
        {
            States = new NetworkList<InteractEntry>();
            if (Instance == null) Instance = this;
        }

        public override void OnDestroy()
        {
            if (Instance == this) Instance = null;
            base.OnDestroy();
        }

        public override void OnNetworkSpawn()
        {
            // The spawned instance replaces any instance that Awake registered earlier.
            Instance = this;
            States.OnListChanged += OnListChanged;
            if (IsServer)
            {
                foreach (var kv in values) Upsert(kv.Key, kv.Value);
                Debug.Log($"[CozyServer] interact: InteractablesNet spawned entries={States.Count}");
            }
            else
            {
                // Builds the client table from the list contents present at spawn. Later changes
                // arrive through OnListChanged.
                SyncFromList();
            }
        }

        public override void OnNetworkDespawn()
        {
            if (States != null) States.OnListChanged -= OnListChanged;
            setAt.Clear();
            senderTime.Clear();
            targetTime.Clear();
            requestTime.Clear();
            denyLogTime.Clear();
            keyScratch.Clear();
            // The keys are copied before the table is cleared, so each listener raised afterwards
            // reads its fallback from GetValue.
            keyScratch.AddRange(values.Keys);
            values.Clear();
            foreach (var key in keyScratch) Raise(key);
        }

        /// <summary>返回 null = 已本地处理或已发出请求；否则为拒绝原因（"no_target" = 本机无目标）。</summary>
        public static string Request(Interactable target)
        {
            if (target == null) return "no_target";
            // A local action never reaches the server, and returning null marks it as handled.
            if (target.action == InteractAction.Local)
            {
                target.LocalAction?.Invoke(target);
                return null;
            }
            if (!target.Key.IsValid) return "no_target";
            if (!Ready) return "interact_not_ready";
            Instance.RequestRpc(target.Key);
            return null;
        }

        [Rpc(SendTo.SpecifiedInParams, Delivery = RpcDelivery.Reliable)]
        private void DeniedRpc(string reason, RpcParams rpcParams)
        {
            LocalDenied?.Invoke(reason);
        }

        // ---------------------------------------------------------------- 服务端

        private readonly Dictionary<InteractKey, float> setAt = new Dictionary<InteractKey, float>();
        /// <summary>
        /// senderTime holds each client's last successful request, for a 0.25 s cooldown.
        /// targetTime holds each key's last change, for a 0.45 s cooldown. requestTime and
        /// denyLogTime are also keyed by client and are pruned when that client disconnects.
        /// </summary>
        private readonly Dictionary<ulong, float> senderTime = new Dictionary<ulong, float>();
        private readonly Dictionary<InteractKey, float> targetTime = new Dictionary<InteractKey, float>();
        private readonly Dictionary<ulong, float> requestTime = new Dictionary<ulong, float>();
        private readonly Dictionary<ulong, float> denyLogTime = new Dictionary<ulong, float>();
        private static readonly Dictionary<InteractKey, byte> scratch = new Dictionary<InteractKey, byte>();
        /// <summary>
        /// Shared scratch buffers, each cleared before use. The loops over keyScratch call Raise,
        /// so event handlers must not call ServerResetTemplate, Update or SyncFromList while such a
        /// loop runs.
        /// </summary>
        private static readonly List<InteractKey> keyScratch = new List<InteractKey>();
        private static readonly List<ulong> clientScratch = new List<ulong>();
        private const float MinRequestInterval = 0.1f;
        private float nextPurge;

        /// <summary>
        /// Returns null on success, otherwise a reason string. Example: a sender succeeds at t=10.0
        /// and tries again at t=10.2, which fails with cooldown because 0.2 &lt; 0.25. Another
        /// player hitting the same key at t=10.3 also gets cooldown, because 0.3 &lt; 0.45.
        /// </summary>
        public string ServerTryApply(ulong sender, InteractKey key)
        {
            if (!IsServer) return "bad_input";
            if (!key.IsValid || key.Action == InteractAction.None || key.Action == InteractAction.Local)
                return "bad_input";
            var avatar = FindAvatar(sender);
            if (avatar == null) return "no_such_player";
            if (avatar.IsSeated) return "interact_seated";
            if (avatar.IsMovementLocked) return "busy_now";
            float now = Time.time;
            if (senderTime.TryGetValue(sender, out float last) && now - last < 0.25f) return "cooldown";
            Vector3 feet = avatar.transform.position;
            // The target is looked up again in the server's scene, near the avatar's feet, rather
            // than taken from the client. Its action must also match the key.
            var target = Interactable.FindNearest(key, feet);
            if (target == null || target.action != key.Action) return "no_target";
            if (!InteractRules.GuestAllowed(target.action) && !avatar.IsHomeOwner.Value) return "not_owner";
            // Allows 0.6 units of slack beyond the target's MaxDistance.
            if (!InteractRules.InReach(feet, target.Point, target.MaxDistance + 0.6f)) return "too_far";
            // Line of sight is tested from 0.9 units above the feet.
            if (!target.HasLineOfSight(feet + Vector3.up * 0.9f)) return "interact_blocked";
            // A key that has never been set reads as the target's DefaultValue.
            byte current = GetValue(key, target.DefaultValue);
            if (InteractRules.IsBusy(target.action, current)) return "flushing";
            if (targetTime.TryGetValue(key, out float lastT) && now - lastT < 0.45f)
                return "cooldown";
            byte next = InteractRules.NextValue(target.action, current);
            // The per-target hook can veto with its own reason, and it runs only after every
            // generic check has passed.
            if (target.ServerValidate != null)
            {
                string deny = target.ServerValidate(sender, next);
                if (deny != null) return deny;
            }
            // The timestamps are written only on success, so denied requests never extend a
            // cooldown.
            senderTime[sender] = now;
            targetTime[key] = now;
            ServerSet(key, next, sender);
            Debug.Log($"[CozyServer] interact client={sender} key={key} {current}→{next}");
            return null;
        }

        private static PlayerAvatar FindAvatar(ulong clientId)
        {
            var all = PlayerAvatar.All;
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && all[i].OwnerClientId == clientId) return all[i];
            return null;
        }

        /// <summary>服务端设定状态（同时被服务端自动复位调用；ValueChanged/ServerApplied 在服务端也会触发）。from：设置者 clientId；MaxValue = 服务端自动复位。</summary>
        public void ServerSet(InteractKey key, byte value, ulong from = ulong.MaxValue)
        {
            if (!IsServer) return;
            values[key] = value;
            // Restarts the auto-reset timer that Update checks. When the object is not spawned,
            // the value stays only in the static table until OnNetworkSpawn pushes it.
            setAt[key] = Time.time;
            if (IsSpawned) Upsert(key, value);
            Raise(key);
            ServerApplied?.Invoke(key, from, value);
        }

        public void ServerResetTemplate()
        {
            if (!IsServer) return;
            keyScratch.Clear();
            // Keys are collected first because Remove changes the table, which cannot happen while
            // it is being enumerated.
            foreach (var key in values.Keys)
                if (key.IsTemplate) keyScratch.Add(key);
            foreach (var key in keyScratch) Remove(key);
            if (keyScratch.Count > 0)
                Debug.Log($"[CozyServer] interact: template changed, reset {keyScratch.Count} states");
        }

        private void Remove(InteractKey key)
        {
            values.Remove(key);
            setAt.Remove(key);
            // Clearing targetTime means the next request on this key is not held back by the
            // cooldown.
            targetTime.Remove(key);
            // The loop runs backwards so that RemoveAt does not skip the entry that follows a
            // removed one.
            if (IsSpawned)
                for (int i = States.Count - 1; i >= 0; i--)
                    if (States[i].Key.Equals(key))
                        States.RemoveAt(i);
            Raise(key);
        }

        /// <summary>
        /// Uses a linear search. It writes only when the value differs, so an equal value causes no
        /// list change, and it appends keys it has not seen.
        /// </summary>
        private void Upsert(InteractKey key, byte value)
        {
            for (int i = 0; i < States.Count; i++)
            {
                var entry = States[i];
                if (entry.Key.Equals(key))
                {
                    if (States[i].Value != value)
                        States[i] = new InteractEntry { Key = key, Value = value };
                    return;
                }
            }
            States.Add(new InteractEntry { Key = key, Value = value });
        }

        private void Update()
        {
            if (!IsServer || !IsSpawned) return;
            float now = Time.time;
            // 服务端自动复位
            keyScratch.Clear();
            foreach (var kv in setAt)
                if (values.TryGetValue(kv.Key, out byte cur))
                {
                    var key = kv.Key;
                    float after = InteractRules.AutoResetSeconds(key.Action, cur);
                    // A delay of 0 or less means no reset. Example: with a delay of 3 and a value
                    // set at t=20, at t=23 the key is collected and then set to 0 with from =
                    // MaxValue.
                    if (after > 0 && now - kv.Value >= after) keyScratch.Add(kv.Key);
                }
            // ServerSet writes to setAt, so the keys are collected before this loop and never set
            // while setAt is being enumerated.
            foreach (var key in keyScratch)
            {
                Debug.Log($"[CozyServer] interact auto-off key={key}");
                ServerSet(key, 0);
            }

            if (now >= nextPurge)
            {
                nextPurge = now + 2f;
                var spawned = NetworkManager != null && NetworkManager.SpawnManager != null
                    ? NetworkManager.SpawnManager.SpawnedObjects : null;
                // Returning here also skips the client cleanup for this pass. The next attempt
                // comes 2 s later.
                if (spawned == null) return;
                // 家具网络对象消失：清理对应的 Furniture 状态
                keyScratch.Clear();
                foreach (var key in values.Keys)
                    if (key.Kind == InteractTarget.Furniture && !spawned.ContainsKey(key.ObjectId))
                        keyScratch.Add(key);
                foreach (var key in keyScratch) Remove(key);
                // 掉线玩家条目清理
                clientScratch.Clear();
                foreach (ulong id in requestTime.Keys)
                    if (!NetworkManager.ConnectedClients.ContainsKey(id)) clientScratch.Add(id);
                foreach (ulong id in clientScratch)
                {
                    requestTime.Remove(id);
                    senderTime.Remove(id);
                    denyLogTime.Remove(id);
                }
            }
        }

        private void OnListChanged(NetworkListEvent<InteractEntry> change)
        {
            // The server's table is already current, so the change events from its own writes are
            // ignored.
            if (IsServer) return;
            SyncFromList();
        }

        /// <summary>客户端：把 NetworkList 真相同步进状态表，只对发生变化的 key 触发事件。</summary>
        private void SyncFromList()
        {
            scratch.Clear();
            for (int i = 0; i < States.Count; i++)
                scratch[States[i].Key] = States[i].Value;
            keyScratch.Clear();
            foreach (var kv in values)
                if (!scratch.TryGetValue(kv.Key, out byte v) || v != kv.Value) keyScratch.Add(kv.Key);
            foreach (var kv in scratch)
                if (!values.ContainsKey(kv.Key)) keyScratch.Add(kv.Key);
            // The table is replaced before anything is raised, so handlers read the new values.
            values.Clear();
            foreach (var kv in scratch) values[kv.Key] = kv.Value;
            for (int i = 0; i < keyScratch.Count; i++) Raise(keyScratch[i]);
        }

        private static void Raise(InteractKey key)
        {
            Interactable.NotifyKey(key);
            ValueChanged?.Invoke(key);
        }
    }
}
