/*
 * Splits URP rendering layers by apartment room so that point and spot lights reach only their own
 * room and rooms joined to it through an open doorway. Whenever ApartmentRuntime.Revision changes,
 * Rebuild undoes its earlier labels. It then finds which rooms touch by sampling both sides of
 * every wall, gives each room one of seven bits, builds each room's lamp mask and stamps fixed
 * masks on floor, ceiling and wall renderers. Between rebuilds, Update runs two timers:
 * UpdateDynamic relabels avatars and placed furniture by the room they stand in, and Scan adopts
 * untouched scene renderers and lights and labels them by position. The statics, ignored,
 * ownLights and tracked sets record which objects this component controls, so it leaves alone
 * masks that something else has set.
 */
using System.Collections.Generic;
using System.Text;
using RalteVio.Net;
using RalteVio.Net.Apartment;
using RalteVio.Shared.Apartment;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace RalteVio.Client {
    public sealed class RoomLightLayers : MonoBehaviour {
        /// <summary>
        /// Bit 0 is what unlabelled renderers and lights carry; room bits sit above it, from 1
        /// &lt;&lt; 1 up to 1 &lt;&lt; 7.
        /// </summary>
        public const uint DefaultBit = 1;
        /// <summary>
        /// Only seven room bits exist; with more rooms than that, AssignBits has to reuse bits
        /// between rooms.
        /// </summary>
        public const int RoomBitCount = 7;
        /// <summary>
        /// 0xFF is the default bit plus all seven room bits; directional lights are given it so
        /// they reach every room.
        /// </summary>
        public const uint AllBits = 0xFF;
        /// <summary>
        /// World distance, measured on the XZ plane to a room polygon's edges, within which a point
        /// outside every room still counts as near that room.
        /// </summary>
        public const float NearRoom = 0.35f;

        public static RoomLightLayers Instance { get; private set; }
        public bool Active { get; private set; }
        public int RoomCount { get { return roomIds.Count; } }
        public int LabeledRenderers { get; private set; }
        public int LabeledLights { get; private set; }
        /// <summary>
        /// Hash over the identities of the active, non-directional, visibly lit lights seen by the
        /// last Scan; it changes when that set changes.
        /// </summary>
        public int LightStateHash { get; private set; }

        public float dynamicInterval = 0.25f;
        /// <summary>
        /// Also sets how long Track leaves an object in the same room before it relabels it again.
        /// </summary>
        public float scanInterval = 2f;

        /// <summary>
        /// These three are parallel lists indexed by room index in floor order: the id, the single
        /// bit for that room, and the mask its lamps use.
        /// </summary>
        private readonly List<string> roomIds = new List<string>();
        private readonly List<uint> roomBits = new List<uint>();
        private readonly List<uint> lampMasks = new List<uint>();
        // Architecture is room geometry, so assignment is a startup table rather than a per-frame probe.
        private readonly Dictionary<Renderer, uint> fixedMasks = new Dictionary<Renderer, uint>();
        /// <summary>
        /// Renderers that Scan adopted, with the position and mask it last wrote, so a mask changed
        /// by someone else can be told apart from its own.
        /// </summary>
        private readonly Dictionary<Renderer, Static> statics = new Dictionary<Renderer, Static>();
        /// <summary>
        /// Renderers Scan must leave alone: excluded objects, ones already on a non-default mask,
        /// ones near no room, and everything Track labels.
        /// </summary>
        private readonly HashSet<Renderer> ignored = new HashSet<Renderer>();
        /// <summary>
        /// Lights whose masks this component has written; only these are reset in Rebuild and
        /// re-evaluated by every Scan whatever their current mask.
        /// </summary>
        private readonly HashSet<Light> ownLights = new HashSet<Light>();
        /// <summary>
        /// Per avatar or furniture piece: the room it was last labelled for and when a forced
        /// relabel is due.
        /// </summary>
        private readonly Dictionary<Component, Tracked> tracked = new Dictionary<Component, Tracked>();
        private readonly List<Component> deadTracked = new List<Component>();
        /// <summary>
        /// Reused buffers, so the per-pass child lookups and dead-entry sweeps don't allocate new
        /// lists.
        /// </summary>
        private readonly List<Renderer> tmpRenderers = new List<Renderer>();
        private ApartmentFloor floor;
        private Transform excludeRoot;
        /// <summary>
        /// -1 makes the first Update rebuild unless Revision itself is -1.
        /// </summary>
        private int builtRevision = -1;
        private float nextDynamic;
        private float nextScan;

        void Awake() { Instance = this; }
        /// <summary>
        /// Instance is cleared only if it still refers to this component, so destroying an older
        /// duplicate doesn't unset the live one.
        /// </summary>
        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Renderers under this transform are never adopted by Scan.
        /// </summary>
        public void SetExcludeRoot(Transform root) { excludeRoot = root; }

        void Update() {
            if (DevSwitches.Off("roomlayers")) return;
            // A new revision means new rooms or geometry, so all labels are rebuilt before any
            // timed work runs.
            if (builtRevision != ApartmentRuntime.Revision) Rebuild();
            if (!Active) return;
            // Unscaled time keeps relabelling going while the game's time scale is zero or slowed.
            float now = Time.unscaledTime;
            if (now >= nextDynamic) { nextDynamic = now + dynamicInterval; UpdateDynamic(now); }
            if (now >= nextScan) { nextScan = now + scanInterval; Scan(); }
        }

        /// <summary>
        /// Undoes the previous labelling, then derives rooms, bits, lamp masks and architecture
        /// masks from the current floor and template; every query in the class reads the lists
        /// filled here.
        /// </summary>
        private void Rebuild() {
            builtRevision = ApartmentRuntime.Revision;
            // A renderer goes back to the default bit only if it still has the mask Scan gave it,
            // so masks that another owner changed since then are kept.
            foreach (KeyValuePair<Renderer, Static> pair in statics)
                if (pair.Key != null && pair.Key.renderingLayerMask == pair.Value.Mask) pair.Key.renderingLayerMask = DefaultBit;
            // Owned point and spot lights are reset no matter what they hold now. Directional
            // lights keep AllBits, which ScanLight accepts, so they are adopted again after the
            // clear below.
            foreach (Light light in ownLights) {
                if (light == null || light.type == LightType.Directional) continue;
                UniversalAdditionalLightData lightData = light.GetUniversalAdditionalLightData();
                if (lightData != null) SetLightMask(light, lightData, DefaultBit);
            }
            roomIds.Clear(); roomBits.Clear(); lampMasks.Clear(); fixedMasks.Clear();
            statics.Clear(); ignored.Clear(); ownLights.Clear(); tracked.Clear();
            floor = ApartmentRuntime.Floor;
            ApartmentTemplate template = ApartmentRuntime.Template;
            ApartmentBuilder builder = ApartmentBuilder.Instance;
            // With no floor, template or builder, the component stays inactive and labels
            // nothing further.
            Active = floor != null && floor.Count > 0 && template != null && builder != null;
            LabeledRenderers = 0; LabeledLights = 0;
            if (!Active) return;

            // From here on, room indices follow the floor's own order, which matches what
            // RoomIndexAt returns.
            for (int i = 0; i < floor.Count; i++) roomIds.Add(floor.RoomIds[i]);
            // adjacency links rooms that share any wall; doorway links only rooms that share a
            // wall with a door opening without a prefab, and only doorway links widen lamp masks.
            var adjacency = new List<HashSet<int>>();
            var doorway = new List<HashSet<int>>();
            for (int i = 0; i < roomIds.Count; i++) { adjacency.Add(new HashSet<int>()); doorway.Add(new HashSet<int>()); }
            var wallRooms = new Dictionary<int, List<int>>();
            for (int wall = 0; wall < template.Walls.Count; wall++) {
                List<int> rooms = WallRooms(template, wall);
                // A wall with no shape stays out of wallRooms, so a Wall_ object with that index
                // gets no mask.
                if (rooms == null) continue;
                wallRooms[wall] = rooms;
                bool doorwayWall = false;
                foreach (ApartmentOpening opening in template.Walls[wall].Openings) {
                    if (opening != null && opening.IsDoor && string.IsNullOrEmpty(opening.Prefab)) doorwayWall = true;
                }
                // Every ordered pair of distinct rooms on the wall is linked, so a wall touching
                // three rooms links all three both ways.
                for (int a = 0; a < rooms.Count; a++) for (int b = 0; b < rooms.Count; b++) {
                    if (a == b) continue;
                    adjacency[rooms[a]].Add(rooms[b]);
                    if (doorwayWall) doorway[rooms[a]].Add(rooms[b]);
                }
            }
            AssignBits(adjacency);
            for (int i = 0; i < roomIds.Count; i++) {
                // Example: room bit 0x2 with open doorways to rooms 0x4 and 0x8 gives 0x2 | 0x1 |
                // 0x4 | 0x8 = 0xF; the default bit lets lamps still reach unlabelled renderers.
                uint lamp = roomBits[i] | DefaultBit;
                foreach (int other in doorway[i]) lamp |= roomBits[other];
                lampMasks.Add(lamp);
            }

            // Only direct children named Floor_<room id>, Ceiling_<room id> or Wall_<wall index>
            // are labelled; other names, unknown ids and unparsed wall numbers give mask 0 and are
            // skipped.
            Transform root = ApartmentRoot(builder);
            if (root != null) {
                foreach (Transform child in root) {
                    string name = child.name;
                    uint mask = 0;
                    if (name.StartsWith("Floor_")) mask = BitOfRoom(name.Substring(6));
                    else if (name.StartsWith("Ceiling_")) mask = BitOfRoom(name.Substring(8));
                    else if (name.StartsWith("Wall_") && int.TryParse(name.Substring(5), out int parsedWall) && wallRooms.TryGetValue(parsedWall, out List<int> touched))
                        foreach (int room in touched) mask |= roomBits[room];
                    if (mask == 0) continue;
                    // Every renderer under the child, inactive ones included, gets the child's
                    // mask; a wall between two rooms gets both bits, and a renderer reached twice
                    // keeps the last mask written.
                    child.GetComponentsInChildren(true, tmpRenderers);
                    foreach (Renderer r in tmpRenderers) if (r != null) fixedMasks[r] = mask;
                }
            }
            // Architecture masks hold room bits only and never DefaultBit, a rule CheckIsolation
            // verifies.
            foreach (KeyValuePair<Renderer, uint> pair in fixedMasks) Apply(pair.Key, pair.Value);

            // Zero timers make both timed passes run on the next Update.
            nextDynamic = 0f; nextScan = 0f;
            var sb = new StringBuilder();
            for (int i = 0; i < roomIds.Count; i++) sb.Append(' ').Append(roomIds[i]).Append("=0x").Append(roomBits[i].ToString("X")).Append("/lamp 0x").Append(lampMasks[i].ToString("X"));
            Debug.Log("[RalteVio] daynight: room light layers rooms=" + roomIds.Count + " architecture renderers=" + fixedMasks.Count + sb);
        }

        /// <summary>
        /// Returns the active child of the builder named after the built template id; if several
        /// match, the last in child order wins, and null comes back when none do.
        /// </summary>
        public static Transform ApartmentRoot(ApartmentBuilder builder) {
            if (builder == null) return null;
            string name = "Apartment_" + builder.BuiltTemplateId;
            Transform result = null;
            foreach (Transform child in builder.transform) {
                if (child.name != name || !child.gameObject.activeSelf) continue;
                result = child;
            }
            return result;
        }

        /// <summary>
        /// Samples five points along the wall and probes each on both faces, 0.08 beyond the wall's
        /// half thickness. It returns the distinct rooms hit, in the order found, or null when the
        /// wall has no shape.
        /// </summary>
        private List<int> WallRooms(ApartmentTemplate t, int index) {
            var shape = ApartmentWallFaces.Shape(t, index);
            if (shape == null) return null;
            var result = new List<int>();
            float[] fractions = { 0.08f, 0.30f, 0.50f, 0.70f, 0.92f };
            foreach (float fraction in fractions) {
                Vector2 along = shape.A + shape.Dir * (shape.Length * fraction);
                for (int sign = -1; sign <= 1; sign += 2) {
                    Vector2 point = t.ToWorld(along + shape.Left * (sign * (shape.Half + 0.08f)));
                    int room = floor.RoomIndexAt(point);
                    if (room >= 0 && !result.Contains(room)) result.Add(room);
                }
            }
            return result;
        }

        /// <summary>
        /// Greedy colouring in room order. With seven rooms or fewer, each room keeps its own
        /// index. Otherwise a room takes the lowest index not used by earlier rooms within two
        /// adjacency steps; failing that, it avoids only earlier direct neighbours; failing that
        /// too, it takes room % 7 even if it collides.
        /// </summary>
        private void AssignBits(List<HashSet<int>> adjacency) {
            int n = roomIds.Count;
            var index = new int[n];
            for (int room = 0; room < n; room++) {
                if (n <= RoomBitCount) { index[room] = room; continue; }
                var neighbors = new HashSet<int>();
                foreach (int other in adjacency[room]) {
                    // Only rooms with a smaller index have been coloured yet; index[] still holds
                    // 0 for later rooms, so those are not read.
                    if (other < room) neighbors.Add(index[other]);
                    foreach (int far in adjacency[other]) if (far < room && far != room) neighbors.Add(index[far]);
                }
                int bit = 0;
                while (bit < RoomBitCount && neighbors.Contains(bit)) bit++;
                if (bit >= RoomBitCount) { // Direct neighbors must stay distinct; fall back to direct conflicts only.
                    neighbors.Clear();
                    foreach (int other in adjacency[room]) if (other < room) neighbors.Add(index[other]);
                    bit = 0;
                    while (bit < RoomBitCount && neighbors.Contains(bit)) bit++;
                    if (bit >= RoomBitCount) bit = room % RoomBitCount;
                }
                index[room] = bit;
            }
            // Index k becomes bit 1 << (k + 1), skipping bit 0: three rooms get 0x2, 0x4 and 0x8.
            for (int i = 0; i < n; i++) roomBits.Add(1u << (index[i] + 1));
        }

        /// <summary>
        /// Unknown ids give 0, which callers read as no room.
        /// </summary>
        private uint BitOfRoom(string id) {
            int i = roomIds.IndexOf(id);
            return i < 0 ? 0u : roomBits[i];
        }

        /// <summary>Exact polygon containment, then bounded nearest polygon for wall centres and rug edges.</summary>
        public int RoomAt(Vector3 world, float maxDistance) {
            // Containment wins outright; otherwise the room whose edges are strictly closer than
            // maxDistance is picked, and when none is, the negative containment result is
            // returned.
            if (floor == null) return -1;
            Vector2 p = new Vector2(world.x, world.z);
            int exact = floor.RoomIndexAt(p);
            if (exact >= 0) return exact;
            float best = maxDistance;
            int result = exact;
            for (int i = 0; i < floor.Count; i++) {
                float d = Polygon2D.DistanceToEdges(floor.Polygons[i], p);
                if (d < best) { best = d; result = i; }
            }
            return result;
        }

        /// <summary>
        /// Unlike RoomAt, a point outside every room collects the bits of all rooms whose edges lie
        /// within NearRoom, inclusive: a renderer centred on a wall between rooms 0x2 and 0x4 gets
        /// 0x6. Returns 0 when no room is near.
        /// </summary>
        public uint SurfaceMaskAt(Vector3 world) {
            if (floor == null) return 0;
            Vector2 p = new Vector2(world.x, world.z);
            int exact = floor.RoomIndexAt(p);
            if (exact >= 0) return roomBits[exact];
            uint hits = 0;
            for (int i = 0; i < floor.Count; i++) if (Polygon2D.DistanceToEdges(floor.Polygons[i], p) <= NearRoom) hits |= roomBits[i];
            return hits;
        }

        /// <summary>
        /// A lamp belongs to a single room, the nearest within NearRoom, and takes that room's lamp
        /// mask; returns 0 when it is in no room.
        /// </summary>
        public uint LampMaskAt(Vector3 world) {
            int room = RoomAt(world, NearRoom);
            return room < 0 ? 0u : lampMasks[room];
        }

        public string RoomName(int index) { return index < 0 || index >= roomIds.Count ? "-" : roomIds[index]; }
        public uint RoomBit(int index) { return index < 0 || index >= roomBits.Count ? 0u : roomBits[index]; }

        private void UpdateDynamic(float now) {
            var avatars = PlayerAvatar.All;
            // Avatars are probed 0.5 units above their pivot and furniture 0.1 units above.
            for (int i = 0; i < avatars.Count; i++) if (avatars[i] != null) Track(avatars[i], avatars[i].transform.position + Vector3.up * 0.5f, now);
            var placed = PlacedFurniture.All;
            for (int i = 0; i < placed.Count; i++) if (placed[i] != null) Track(placed[i], placed[i].transform.position + Vector3.up * 0.1f, now);
            // Destroyed owners compare equal to null; the sweep runs only when the table holds
            // more than eight entries beyond the live count.
            if (tracked.Count > avatars.Count + placed.Count + 8) {
                deadTracked.Clear();
                foreach (KeyValuePair<Component, Tracked> pair in tracked) if (pair.Key == null) deadTracked.Add(pair.Key);
                foreach (Component dead in deadTracked) tracked.Remove(dead);
            }
        }

        /// <summary>
        /// Labels every renderer under owner with the bit of the room its probe point is in,
        /// searching up to one unit outside the rooms, or with DefaultBit when it is in none.
        /// </summary>
        private void Track(Component owner, Vector3 position, float now) {
            Tracked state;
            if (!tracked.TryGetValue(owner, out state)) { state = new Tracked { Owner = owner }; tracked[owner] = state; }
            int room = RoomAt(position, 1f);
            // A new state has RefreshAt 0, so its first call always relabels. After that, an
            // unchanged room is relabelled only once scanInterval has passed, which also catches
            // renderers added under the owner.
            if (room == state.Room && now < state.RefreshAt) return;
            state.Room = room;
            state.RefreshAt = now + scanInterval;
            uint mask = room >= 0 ? roomBits[room] : DefaultBit;
            owner.GetComponentsInChildren(true, tmpRenderers);
            foreach (Renderer r in tmpRenderers) {
                if (r == null) continue;
                // Marking the renderer ignored keeps Scan from adopting it or undoing Track's
                // mask.
                ignored.Add(r);
                if (r.renderingLayerMask != mask) r.renderingLayerMask = mask;
            }
        }

        private void Scan() {
            // Destroyed entries are swept only when the two sets together hold more than 3000.
            if (statics.Count + ignored.Count > 3000) Prune();
            int labeled = 0;
            foreach (MeshRenderer renderer in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None)) if (ScanRenderer(renderer)) labeled++;
            foreach (SkinnedMeshRenderer renderer in Object.FindObjectsByType<SkinnedMeshRenderer>(FindObjectsSortMode.None)) if (ScanRenderer(renderer)) labeled++;
            // Architecture is counted through fixedMasks, because ScanRenderer returns false for
            // it.
            LabeledRenderers = labeled + fixedMasks.Count;

            int lights = 0;
            int hash = 17;
            foreach (Light light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None)) {
                if (light == null) continue;
                if (ScanLight(light)) lights++;
                // Only active non-directional lights brighter than 0.01 enter the hash, which
                // starts at 17 and multiplies by 31 per light.
                if (light.isActiveAndEnabled && light.type != LightType.Directional && light.intensity > 0.01f)
                    hash = hash * 31 + light.GetHashCode();
            }
            LabeledLights = lights;
            LightStateHash = hash;
        }

        /// <summary>
        /// fixedMasks and tracked are not pruned here; Rebuild clears fixedMasks and UpdateDynamic
        /// sweeps tracked.
        /// </summary>
        private void Prune() {
            ignored.RemoveWhere(r => r == null);
            ownLights.RemoveWhere(l => l == null);
            var dead = new List<Renderer>();
            foreach (KeyValuePair<Renderer, Static> pair in statics) if (pair.Key == null) dead.Add(pair.Key);
            foreach (Renderer key in dead) statics.Remove(key);
        }

        /// <summary>
        /// Returns true when the renderer carries a room mask this component manages. Architecture
        /// is always forced back to its fixed mask, but it is not counted here.
        /// </summary>
        private bool ScanRenderer(Renderer r) {
            if (r == null) return false;
            uint fixedMask;
            if (fixedMasks.TryGetValue(r, out fixedMask)) {
                if (r.renderingLayerMask != fixedMask) r.renderingLayerMask = fixedMask;
                return false;
            }
            if (ignored.Contains(r)) return false;
            Static state;
            if (statics.TryGetValue(r, out state)) {
                // Moves under 0.2 units (0.04 squared) keep the existing label; ownership is
                // rechecked only after a larger move.
                if ((r.transform.position - state.Position).sqrMagnitude < 0.04f) return true;
                if (r.renderingLayerMask != state.Mask) { statics.Remove(r); ignored.Add(r); return false; } // shared mutation: never fight its owner
                // Relabelled from the bounds centre at its new spot; a spot near no room falls
                // back to DefaultBit, yet the renderer stays adopted.
                uint mask = SurfaceMaskAt(r.bounds.center);
                if (mask == 0) mask = DefaultBit;
                state.Position = r.transform.position;
                state.Mask = mask;
                r.renderingLayerMask = mask;
                return true;
            }
            if (Excluded(r)) { ignored.Add(r); return false; }
            // Only renderers still on the default bit are adopted; any other mask counts as set by
            // someone else.
            if (r.renderingLayerMask != DefaultBit) { ignored.Add(r); return false; }
            uint surface = SurfaceMaskAt(r.bounds.center);
            if (surface == 0) { ignored.Add(r); return false; } // foreign selection gizmo and similar non-room renderers
            r.renderingLayerMask = surface;
            statics[r] = new Static { Renderer = r, Position = r.transform.position, Mask = surface };
            return true;
        }

        private bool Excluded(Renderer r) {
            Transform t = r.transform;
            if (excludeRoot != null && t.IsChildOf(excludeRoot)) return true;
            // Avatars and furniture are left to Track.
            if (r.GetComponentInParent<PlayerAvatar>(true) != null || r.GetComponentInParent<PlacedFurniture>(true) != null) return true;
            if (r.GetComponentInParent<Camera>(true) != null) return true; // skybox/tint/preview cameras do not receive world lights
            return r.gameObject.layer == 5; // local UI cannot even exist in a default room layer
        }

        /// <summary>
        /// Returns true when the light now carries a non-default mask. A light not yet owned is
        /// adopted only if its layers are untouched: DefaultBit, or also AllBits for directional
        /// lights. Once owned, it is relabelled on every scan, so a moved lamp follows its new
        /// room.
        /// </summary>
        private bool ScanLight(Light l) {
            UniversalAdditionalLightData data = l.GetUniversalAdditionalLightData();
            if (data == null) return false;
            bool owned = ownLights.Contains(l);
            if (l.type == LightType.Directional) {
                if (!owned && data.renderingLayers != DefaultBit && data.renderingLayers != AllBits) return false;
                SetLightMask(l, data, AllBits);
                ownLights.Add(l);
                return true;
            }
            // Architecture baked into a room prefab behaves as fixed; a changed mask therefore means user authorship.
            if (!owned && data.renderingLayers != DefaultBit) return false;
            uint mask = LampMaskAt(l.transform.position);
            if (mask == 0) mask = DefaultBit;
            SetLightMask(l, data, mask);
            ownLights.Add(l);
            return mask != DefaultBit;
        }

        /// <summary>
        /// Writes both the URP additional-light layers and the Light's own renderingLayerMask, each
        /// only when it differs.
        /// </summary>
        private static void SetLightMask(Light l, UniversalAdditionalLightData data, uint mask) {
            if (data.renderingLayers != mask) data.renderingLayers = mask;
            if (l.renderingLayerMask != (int)mask) l.renderingLayerMask = (int)mask;
        }

        private static void Apply(Renderer r, uint mask) { if (r != null && r.renderingLayerMask != mask) r.renderingLayerMask = mask; }

        /// <summary>Cross-room point-light influence must be zero.</summary>
        public bool CheckIsolation(out string report) {
            int pairs = 0;
            int leaks = 0;
            int architecture = 0;
            foreach (KeyValuePair<Renderer, uint> pair in fixedMasks) if (pair.Key != null && (pair.Value & DefaultBit) != 0) architecture++;
            foreach (Light light in ownLights) {
                if (light == null || light.type == LightType.Directional) continue;
                int room = RoomAt(light.transform.position, NearRoom);
                UniversalAdditionalLightData data = light.GetUniversalAdditionalLightData();
                if (room < 0 || data == null) continue;
                foreach (KeyValuePair<Renderer, uint> pair in fixedMasks) {
                    Renderer receiver = pair.Key;
                    // Only renderers whose own name is Floor_<room id> act as receivers; the id
                    // after the prefix maps each one to a room.
                    if (receiver == null || !receiver.name.StartsWith("Floor_")) continue;
                    int other = roomIds.IndexOf(receiver.name.Substring(6));
                    if (other < 0 || other == room || (lampMasks[room] & roomBits[other]) != 0) continue;
                    pairs++;
                    if ((data.renderingLayers & receiver.renderingLayerMask) != 0) leaks++;
                }
            }
            report = "rooms=" + roomIds.Count + " lamp/floor pairs=" + pairs + " leaks=" + leaks + " defaultOnArchitecture=" + architecture +
                " fixed=" + fixedMasks.Count + " labeled=" + LabeledRenderers + " lights=" + LabeledLights;
            return Active && pairs > 0 && leaks == 0 && architecture == 0;
        }

        private sealed class Static { public Renderer Renderer; public Vector3 Position; public uint Mask; }
        /// <summary>
        /// A new Tracked holds Room -2 and RefreshAt 0 until its first Track call.
        /// </summary>
        private sealed class Tracked { public Component Owner; public int Room = -2; public float RefreshAt; }
    }
}
