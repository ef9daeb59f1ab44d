using RalteVio.Shared;
using Newtonsoft.Json;
using UnityEngine;

namespace RalteVio.Net
{
    // Wardrobe lookup and the server-side checks for an appearance change.
    public static class WardrobeRules
    {
        public const float PromptDistance = 1.2f;
        public const float ServerMaxDistance = 2.2f;

        public static bool IsWardrobe(PlacedFurniture f)
            => f != null && f.IsSpawned && FurnitureCatalog.IsWardrobe(f.CatalogIdText);

        // Planar distance from a body position to the furniture's footprint rectangle, so the
        // horizontal radii above stay meaningful regardless of wardrobe height.
        public static float DistanceTo(PlacedFurniture f, Vector3 position)
        {
            if (f == null) return float.MaxValue;
            if (f.footprint == null)
            {
                Vector3 center = f.transform.position;
                return new Vector2(center.x - position.x, center.z - position.z).magnitude;
            }
            Bounds bounds = f.footprint.bounds;
            // Zero inside the footprint rectangle; otherwise the gap to the nearest edge on each
            // axis.
            float dx = Mathf.Max(bounds.min.x - position.x, 0f, position.x - bounds.max.x);
            float dz = Mathf.Max(bounds.min.z - position.z, 0f, position.z - bounds.max.z);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        // Nearest spawned wardrobe the body is within maxDistance of.
        public static PlacedFurniture Nearest(Vector3 position, float maxDistance, out float distance)
        {
            PlacedFurniture best = null;
            distance = float.MaxValue;
            var all = PlacedFurniture.All;
            for (int i = 0; i < all.Count; i++)
            {
                var f = all[i];
                if (!IsWardrobe(f)) continue;
                float d = DistanceTo(f, position);
                // Strict less-than, so on a tie the first wardrobe in the list wins.
                if (d <= maxDistance && d < distance)
                {
                    distance = d;
                    best = f;
                }
            }
            return best;
        }

        // The appearance form is free ONLY before an appearance exists; once one exists every
        // change requires a wardrobe.
        public static bool IsInitial(AppearanceState current) => current.Body.IsEmpty;

        // Server re-check on receipt: null when the request may proceed. The initial empty-body
        // setup is server-authoritative and cannot be disabled by a modified local UI.
        public static string ServerCheck(PlayerAvatar avatar)
        {
            if (avatar == null) return "bad_input";
            // Checked before ownership and distance, so a player with no appearance yet can always
            // set one.
            if (IsInitial(avatar.Appearance.Value)) return null;
            if (!avatar.IsHomeOwner.Value) return "not_owner";
            if (Nearest(avatar.transform.position, ServerMaxDistance, out _) == null) return "not_at_wardrobe";
            return null;
        }

        // Until an appearance has been completed, the requested form is authoritative setup. Once
        // complete, only the changes AppearanceCatalog.WardrobeChange allows are taken over.
        public static AppearanceState KeepLocked(AppearanceState current, AppearanceState requested)
        {
            // Matches ServerCheck: the initial setup is taken whole, and later changes go through
            // the catalog filter.
            if (IsInitial(current)) return requested;
            return AppearanceState.FromDto(AppearanceCatalog.WardrobeChange(current.ToDto(), requested.ToDto()));
        }
    }
}
