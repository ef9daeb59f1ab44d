using System;
using System.Text.RegularExpressions;
using RalteVio.Shared;
using RalteVio.Shared.Apartment;
using Newtonsoft.Json;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace RalteVio.Net
{
    // Whole social channel as one synced value: at most one of these is non-default at a time.
    // PairPlay is identical for both participants (the role lives in the RPC pose slot sets, not in
    // replicated state). MovementLocked is one property, so every gate reads the same definition.
    [Serializable]
    public struct SocialNetState : INetworkSerializable, IEquatable<SocialNetState>
    {
        public int LoopEmote; // 0 none; otherwise EmoteCatalog.SocialLoop item id
        public int PairPlay; // PairKind id, both participants; 0 none
        public bool Airborne; // walk-off sky fade, server-timed
        /// <summary>
        /// A counter rather than a flag, so two jumps in a row still change the synced value and
        /// replicate.
        /// </summary>
        public int JumpSeq; // bumps per accepted jump; clients ease the model on 0 -> >=1
        public bool GettingUp; // waking animation after bed leave, server-timed

        // True while a pair play or the get-up animation owns the avatar.
        public bool MovementLocked => PairPlay != 0 || GettingUp;

        /// <summary>
        /// Field order is the wire format; reader and writer must keep the same order.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            serializer.SerializeValue(ref LoopEmote);
            serializer.SerializeValue(ref PairPlay);
            serializer.SerializeValue(ref Airborne);
            serializer.SerializeValue(ref JumpSeq);
            serializer.SerializeValue(ref GettingUp);
        }

        public bool Equals(SocialNetState other) =>
            LoopEmote == other.LoopEmote && PairPlay == other.PairPlay && Airborne == other.Airborne
            && JumpSeq == other.JumpSeq && GettingUp == other.GettingUp;

        public override bool Equals(object obj) => obj is SocialNetState other && Equals(other);

        /// <summary>
        /// Uses the same fields as Equals, so equal states always hash the same.
        /// </summary>
        public override int GetHashCode() => ((((17 * 31 + LoopEmote) * 31 + PairPlay) * 31 + (Airborne ? 1 : 0)) * 31 + JumpSeq) * 31 + (GettingUp ? 1 : 0);
    }

    // Pure request guards shared by server validation and any client-side gating copies, with no
    // Unity-object reliance beyond UnityEngine value types.
    public static class SocialRules
    {
        public const float JumpHeight = 0.7f; // metres
        public const float JumpCooldownSeconds = 0.6f;
        public const float CoyoteSeconds = 0.12f;
        public const float AirborneAfterSeconds = 0.15f; // ungrounded this long before the server reports Airborne

        /// <summary>
        /// From v² = 2gh; for example g = -9.81 and h = 0.7 give about 3.71 m/s. A negative height
        /// is treated as 0.
        /// </summary>
        public static float JumpVelocity(float gravity, float height) => Mathf.Sqrt(2f * Mathf.Abs(gravity) * Mathf.Max(0f, height));

        // Null when the jump request should be accepted. sinceGrounded/sinceLastJump are seconds;
        // sinceLastJump = infinity if there has never been a jump.
        public static string CanJump(SocialActorState s, float sinceGrounded, float sinceLastJump)
        {
            // GettingUp is reported as seated, so the client shows one reason for both.
            if (s.Seated || s.GettingUp) return "already_seated";
            if (s.InPair) return "busy_now";
            if (s.UiBusy) return "busy_now";
            if (sinceGrounded > CoyoteSeconds) return "busy_now"; // no ground memory past the window
            if (sinceLastJump < JumpCooldownSeconds) return "cooldown";
            return null;
        }

        // Null when the emote request should be accepted. Only dances are gated: they need the
        // avatar off seats, out of pairs and on the ground.
        public static string CanEmote(int emoteId, SocialActorState s)
        {
            if (!EmoteCatalog.IsValid(emoteId)) return "unknown_emote";
            if (EmoteCatalog.IsDance(emoteId))
            {
                if (s.Seated || s.GettingUp || s.InPair || s.Airborne) return "busy_now";
            }
            return null;
        }

        public static bool IsFreeForPair(SocialActorState s)
        {
            return s.Exists && !s.Seated && !s.InPair && !s.GettingUp && !s.Airborne && !s.UiBusy;
        }

        // Planar distance between actors; positions differ vertically, so pair checks go flat.
        public static float FlatDistance(Vector3 a, Vector3 b)
        {
            a.y = 0f;
            b.y = 0f;
            return Vector3.Distance(a, b);
        }

        // Sender-side request check: null when a pair request may be sent to this target.
        public static string CheckPairRequest(SocialActorState a, SocialActorState b, int kind)
        {
            if (!PairActions.IsValid(kind)) return "unknown_pair_action";
            if (!b.Exists) return "no_such_player";
            if (!IsFreeForPair(a)) return "busy_now";
            if (!IsFreeForPair(b)) return "pair_busy";
            // Same 2.35 m limit as CheckPairStart, so a request that passes here is not rejected
            // at start only for distance.
            if (FlatDistance(a.Position, b.Position) > 2.35f) return "too_far";
            return null;
        }

        // Server-side confirm check (acceptor side): re-validated because states change during the
        // 8 s request window. Null when the pair may start now.
        public static string CheckPairStart(SocialActorState a, SocialActorState b)
        {
            if (!a.Exists || !b.Exists) return "pair_partner_left";
            if (!IsFreeForPair(a) || !IsFreeForPair(b)) return "pair_busy";
            if (FlatDistance(a.Position, b.Position) > 2.35f) return "too_far";
            return null;
        }

        // Catalog ids naming a bed, such as bed_single or bed_3.
        public static bool IsBedCatalogId(string catalogId)
        {
            // Matches "bed" as a whole token, e.g. bed_single, bed3 and my_bed; "bedroom" and
            // "flowerbed" do not match.
            return !string.IsNullOrEmpty(catalogId) && Regex.IsMatch(catalogId.ToLowerInvariant(), "(^|_)bed(_|\\d|$)");
        }

        // Pair placement: both avatars stand on the axis between them, centred on their mid-point,
        // facing each other. If they overlap, the initiator's forward (or world forward) is the axis.
        public static void ComputePairPlacement(Vector3 a, Vector3 b, Vector3 aForward, float distance,
            out Vector3 posA, out Quaternion rotA, out Vector3 posB, out Quaternion rotB)
        {
            Vector3 axis = b - a;
            axis.y = 0f;
            // Below 0.05 m apart the direction between the two is unreliable, so a fallback axis
            // is used.
            if (axis.sqrMagnitude < 0.0025f)
            {
                axis = aForward;
                axis.y = 0f;
                if (axis.sqrMagnitude < 1e-4f) axis = Vector3.forward;
            }
            axis.Normalize();
            Vector3 middle = (a + b) * 0.5f;
            // Each avatar stands half the distance from the mid-point; the distance has a 0.05 m
            // floor so they never land on one spot.
            float half = Mathf.Max(0.05f, distance) * 0.5f;
            // Each keeps its own height; only the horizontal position is moved.
            posA = new Vector3(middle.x - axis.x * half, a.y, middle.z - axis.z * half);
            posB = new Vector3(middle.x + axis.x * half, b.y, middle.z + axis.z * half);
            rotA = Quaternion.LookRotation(axis, Vector3.up);
            rotB = Quaternion.LookRotation(-axis, Vector3.up);
        }
    }
}
