using System.Collections.Generic;
using RalteVio.Shared.Apartment;
using UnityEngine;

namespace RalteVio.Net
{
    // Arrival placement: server walks the authored SpawnPoint list from the player's stable index
    // and takes the first one whose capsule is clear (no furniture colliders except flat ones, no
    // other spawned player). Taken markers widen to an outward ring search around them; if all of
    // that is taken, or there are no markers, it falls back to the straight index formula.
    public static class SpawnPlacement
    {
        public const float DefaultRadius = 0.2f;
        public const float DefaultHeight = 0.98f;
        public const float Clearance = 0.12f; // extra gap on top of the avatar body before a spot counts as free
        public const float FloorGap = 0.08f; // capsule start above the spawn feet so the body's own floor contact isn't a hit
        static readonly float[] RingRadii = { 0.30f, 0.60f, 0.90f, 1.20f, 1.60f, 2.00f, 2.50f };
        const int RingSteps = 12;
        // Negative clearance for IsStuck: the capsule is shrunk so skin-deep grazes don't count as stuck.
        public const float StuckTolerance = -0.03f;

        /// <summary>
        /// Shared buffer of 32: more overlaps than that are silently cut off, and the static buffer
        /// is not safe for concurrent callers.
        /// </summary>
        static readonly Collider[] overlap = new Collider[32];

        public static Vector3 FindFree(int index, PlayerAvatar self, out Quaternion rotation)
        {
            // Furniture may have been placed since the last physics step; overlaps must see the
            // current collider transforms.
            Physics.SyncTransforms();
            var all = SpawnPoint.All;
            int count = all.Count;
            rotation = Quaternion.identity;
            if (count == 0) return PlayerAvatar.GetSpawnPoint(index);

            // Abs keeps negative indices in range; the same index always starts at the same
            // marker.
            int start = Mathf.Abs(index) % count;

            // First pass avoids other players, the second only furniture and the floor edge.
            for (int pass = 0; pass < 2; pass++)
            {
                // The second pass lets a player spawn on top of another player when furniture
                // leaves no other spot.
                bool avoidPlayers = pass == 0;
                for (int i = 0; i < count; i++)
                {
                    var point = all[(start + i) % count];
                    if (point == null) continue;
                    // Lifted 5 cm so the spawn point sits just above the marker rather than
                    // exactly on the floor.
                    Vector3 feet = point.transform.position + Vector3.up * 0.05f;
                    if (IsFree(feet, self, Clearance, avoidPlayers))
                    {
                        rotation = point.transform.rotation; // marker rotation doubles as spawn facing
                        return feet;
                    }
                }
                // No marker itself is free: try the rings around each marker.
                for (int i = 0; i < count; i++)
                {
                    var point = all[(start + i) % count];
                    if (point == null) continue;
                    Vector3 feet = point.transform.position + Vector3.up * 0.05f;
                    if (TryFindNear(feet, self, Clearance, avoidPlayers, out Vector3 alt))
                    {
                        rotation = point.transform.rotation;
                        return alt;
                    }
                }
            }

            // Everything is taken: keep the start marker's facing and use the index formula.
            var first = all[start];
            if (first != null) rotation = first.transform.rotation;
            return PlayerAvatar.GetSpawnPoint(index);
        }

        // Outward ring search: 12 candidates per ring, 30° apart, each ring turned a further 15°.
        public static bool TryFindNear(Vector3 origin, PlayerAvatar self, float clearance, bool avoidPlayers, out Vector3 result)
        {
            for (int ring = 0; ring < RingRadii.Length; ring++)
            {
                for (int step = 0; step < RingSteps; step++)
                {
                    // Example: ring 1, step 2 gives 60° + 15° = 75°.
                    float angle = ((step * 360f / RingSteps) + ring * 15f) * Mathf.Deg2Rad;
                    Vector3 candidate = origin + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * RingRadii[ring];
                    if (IsFree(candidate, self, clearance, avoidPlayers))
                    {
                        result = candidate;
                        return true;
                    }
                }
            }
            result = origin;
            return false;
        }

        // Capsule along the avatar's real body shape (radius/height from its CharacterController).
        // Floor check keeps everyone inside the apartment footprint.
        public static bool IsFree(Vector3 feet, PlayerAvatar self, float clearance, bool avoidPlayers, bool checkFloor = true)
        {
            float radius = DefaultRadius;
            float height = DefaultHeight;
            var controller = self != null ? self.Controller : null;
            if (controller != null)
            {
                // Scaled by lossyScale so a resized avatar is tested at its real size; the larger
                // of X and Z scale sets the radius.
                float scaleY = Mathf.Abs(self.transform.lossyScale.y);
                radius = controller.radius * Mathf.Max(
                    Mathf.Abs(self.transform.lossyScale.x),
                    Mathf.Abs(self.transform.lossyScale.z));
                height = controller.height * scaleY;
            }
            // A minimum of 0.05 keeps the capsule valid even when the clearance is negative, as
            // IsStuck uses.
            float sweepRadius = Mathf.Max(0.05f, radius + clearance);
            var floor = RalteVio.Net.Apartment.ApartmentRuntime.Floor;
            if (checkFloor && floor != null && floor.Count > 0
                && !floor.ContainsPoint(new Vector2(feet.x, feet.z), sweepRadius)) return false;

            // Overlap the body capsule, lifted off the floor so the floor itself isn't a hit.
            Vector3 sweepStart = feet + Vector3.up * (FloorGap + sweepRadius);
            // The Max stops the top end from dropping below the bottom end on short bodies.
            Vector3 sweepEnd = feet + Vector3.up * Mathf.Max(FloorGap + sweepRadius, height - radius);
            int hits = Physics.OverlapCapsuleNonAlloc(sweepStart, sweepEnd, sweepRadius, overlap, ~0,
                QueryTriggerInteraction.Ignore);
            bool blocked = false;
            for (int i = 0; i < hits; i++)
            {
                var c = overlap[i];
                // Cleared while scanning so the static buffer keeps no collider references after
                // the call.
                overlap[i] = null;
                if (!blocked && c != null && !IsIgnored(c, self)) blocked = true;
            }
            if (blocked) return false;

            if (!avoidPlayers) return true;
            var all = PlayerAvatar.All;
            // Example: radius 0.2 and clearance 0.12 give 0.52 m between feet as the minimum
            // spacing.
            float span = radius * 2f + clearance;
            for (int i = 0; i < all.Count; i++)
            {
                var other = all[i];
                if (other == null || other == self || !other.IsSpawned) continue;
                Vector3 d = other.transform.position - feet;
                d.y = 0f;
                if (d.sqrMagnitude < span * span) return false;
            }
            return true;
        }

        // Server-side StuckPlayer check: true only when the avatar overlaps furniture deeper than
        // StuckTolerance. Flat furniture stays ignored.
        public static bool IsStuck(PlayerAvatar avatar)
        {
            if (avatar == null) return false;
            // Furniture may have moved since the last physics step.
            Physics.SyncTransforms();
            // Floor check is skipped so a player standing near the floor edge is not reported as
            // stuck.
            return !IsFree(avatar.transform.position, avatar, StuckTolerance, false, checkFloor: false);
        }

        static bool IsIgnored(Collider c, PlayerAvatar self)
        {
            // CharacterControllers are skipped here because player bodies are handled by the
            // distance check further down.
            if (c is CharacterController) return true;
            if (self != null && c.transform.IsChildOf(self.transform)) return true; // own colliders
            if (c.GetComponentInParent<PlayerAvatar>() != null) return true; // player bodies are handled separately
            var furniture = c.GetComponentInParent<PlacedFurniture>();
            return furniture != null && furniture.isFlat; // flat furniture such as rugs doesn't count
        }
    }

    // Scene anchor for one spawn spot. Arrival reads transform.position/rotation fresh every time,
    // so moving the marker moves the spawn. Markers are kept in name order.
    public sealed class SpawnPoint : MonoBehaviour
    {
        static readonly List<SpawnPoint> all = new List<SpawnPoint>();

        public static IReadOnlyList<SpawnPoint> All => all;

        void OnEnable()
        {
            if (!all.Contains(this)) all.Add(this);
            // The list is re-sorted on every enable so a marker's index is the same on every peer,
            // whatever the load order.
            all.Sort((a, b) => string.CompareOrdinal(a.name, b.name)); // index order = name order
        }

        void OnDisable() => all.Remove(this);
    }
}
