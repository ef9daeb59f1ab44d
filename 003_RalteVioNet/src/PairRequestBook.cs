using System.Collections.Generic;
using UnityEngine;

namespace RalteVio.Net
{
    // Pure, Unity-netcode-free pair-request relationship store. Pending offers are keyed by WHO SENT
    // them (at most one per sender), each pointing at its target; the target side derives incoming
    // from that map. No separate per-target storage to drift out of sync. Resending to the same
    // target is throttled by a flat 3 s cooldown per (from, to) pair.
    public sealed class PairRequestBook
    {
        public struct Request
        {
            public ulong From;
            public ulong To;
            public PairKind Kind;
            public float Time;
            public Vector3 FromPosition;
        }

        public const float TimeoutSeconds = 8f; // invite expiry
        public const float RepeatCooldownSeconds = 3f; // same (from, to) pair
        public const float MaxInitiatorMove = 0.35f; // invite voids if the sender walks this far

        private const int PruneThreshold = 256; // sweep RepeatCooldownSeconds-old entries when it grows past this

        readonly Dictionary<ulong, Request> byFrom = new Dictionary<ulong, Request>();
        readonly Dictionary<long, float> lastSent = new Dictionary<long, float>(); // sent time per (from, to) pair
        readonly List<long> pruneBuffer = new List<long>(); // reused by PruneLastSent; avoids per-sweep allocs

        public int PendingCount => byFrom.Count;

        /// <summary>
        /// Mixes both ids into one dictionary key; ids large enough to wrap the multiply can
        /// collide, so a collision only shares a cooldown slot.
        /// </summary>
        static long Key(ulong from, ulong to) => (long)from * 1000003L ^ (long)to;

        // Validates and stores; returns a reason code, or null on success.
        public string TryAdd(ulong from, ulong to, PairKind kind, float now, Vector3 fromPosition)
        {
            if (!PairActions.IsValid((int)kind)) return "unknown_pair_action";
            if (from == to) return "pair_self";
            if (byFrom.ContainsKey(from)) return "pair_pending";
            // Cooldown is checked before the busy checks, so a resend within 3 s reports
            // "cooldown" even if the target is also busy.
            if (lastSent.TryGetValue(Key(from, to), out float lastTime) && now - lastTime < RepeatCooldownSeconds) return "cooldown";
            // A target can hold only one incoming offer; TryGetIncoming returns the first match,
            // so a second one would never be seen.
            if (TryGetIncoming(to, out _)) return "pair_busy";
            // The target is also mid-ask out: a mutual crossed request would leave both unanswerable.
            if (byFrom.ContainsKey(to)) return "pair_busy";
            // A sender who already has an offer waiting on them must answer it before asking
            // someone else.
            if (TryGetIncoming(from, out _)) return "pair_pending";

            byFrom[from] = new Request { From = from, To = to, Kind = kind, Time = now, FromPosition = fromPosition };
            // Pruning runs before the insert and only keeps entries younger than the cooldown, so
            // the map stays near the number of recent sends.
            if (lastSent.Count >= PruneThreshold) PruneLastSent(now);
            // Recorded only on success, so rejected attempts never start or extend the cooldown.
            lastSent[Key(from, to)] = now;
            return null;
        }

        void PruneLastSent(float now)
        {
            pruneBuffer.Clear();
            foreach (var kv in lastSent)
            {
                // Entries at or past the cooldown can no longer block anything, so dropping them
                // changes no TryAdd result.
                if (now - kv.Value >= RepeatCooldownSeconds) pruneBuffer.Add(kv.Key);
            }
            for (int i = 0; i < pruneBuffer.Count; i++) lastSent.Remove(pruneBuffer[i]);
        }

        public bool TryGetOutgoing(ulong from, out Request request) => byFrom.TryGetValue(from, out request);

        /// <summary>
        /// Linear scan over all pending offers; it is cheap because each sender holds at most one.
        /// </summary>
        public bool TryGetIncoming(ulong to, out Request request)
        {
            foreach (var kv in byFrom)
            {
                if (kv.Value.To == to)
                {
                    request = kv.Value;
                    return true;
                }
            }
            request = default;
            return false;
        }

        // Takes an offer only if it is `from`'s pending request addressed to `to`; removes it on match.
        public bool TryTake(ulong from, ulong to, out Request request)
        {
            // The target check stops an accept from taking an offer the sender has since re-aimed
            // at someone else.
            if (byFrom.TryGetValue(from, out request) && request.To == to)
            {
                byFrom.Remove(from);
                return true;
            }
            request = default;
            return false;
        }

        // Removes the sender's own pending offer; returns whether there was one.
        public bool Cancel(ulong from, out Request request)
        {
            if (byFrom.TryGetValue(from, out request))
            {
                byFrom.Remove(from);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Inclusive bound: a request made at 0 is expired at exactly 8 s.
        /// </summary>
        public static bool IsExpired(Request request, float now) => now - request.Time >= TimeoutSeconds;

        // XZ distance: the sender walking away voids the invite.
        public static bool InitiatorMoved(Request request, Vector3 currentPosition)
        {
            Vector3 a = request.FromPosition, b = currentPosition;
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b) > MaxInitiatorMove;
        }

        // Removes and returns every request older than TimeoutSeconds.
        public List<Request> Expire(float now)
        {
            // Collected first and removed afterwards, because a Dictionary cannot be changed while
            // it is being enumerated.
            var expired = new List<Request>();
            foreach (var kv in byFrom)
            {
                if (IsExpired(kv.Value, now)) expired.Add(kv.Value);
            }
            for (int i = 0; i < expired.Count; i++) byFrom.Remove(expired[i].From);
            return expired;
        }

        // Removes and returns every pending request where `id` is sender or target (disconnects).
        public List<Request> RemoveInvolving(ulong id)
        {
            // Both directions are matched, so a leaving player drops their own offer and any offer
            // aimed at them.
            var removed = new List<Request>();
            foreach (var kv in byFrom)
            {
                if (kv.Value.From == id || kv.Value.To == id) removed.Add(kv.Value);
            }
            for (int i = 0; i < removed.Count; i++) byFrom.Remove(removed[i].From);
            return removed;
        }

        public void Clear()
        {
            byFrom.Clear();
            // Also drops cooldowns, so after Clear a sender may ask the same target again at once.
            lastSent.Clear();
        }
    }
}
