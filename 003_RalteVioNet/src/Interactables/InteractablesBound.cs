/*
 * Attaches networked interactables to spawned furniture. Tick runs Bind over every placed item.
 * Bind marks each item with an InteractablesBound component holding its network object id, so
 * later ticks skip it until the id changes. For each item it finds or creates tap, flush and
 * lamp-switch marker transforms, trying child names first and the catalog's local positions as a
 * fallback. It binds an Interactable on each marker, keyed by the id, the action and an index. Any
 * other networked Interactable under the item gets an index from 8 up, and the per-item counts are
 * stored on the marker and logged.
 */
using UnityEngine;

namespace RalteVio.Net.Interactables
{
    public sealed class InteractablesBound : MonoBehaviour
    {
        /// <summary>
        /// Network object id the item was last bound for. A mismatch makes Bind run again.
        /// </summary>
        public ulong ObjectId;
        public int Taps;
        public int Flushes;
        public int Lamps;
    }

    public static class FurnitureInteractables
    {
        /// <summary>
        /// Reused list for marker lookups. Bind clears it before each use, so it only holds one
        /// item's markers at a time.
        /// </summary>
        static readonly System.Collections.Generic.List<Transform> scratch = new System.Collections.Generic.List<Transform>();
        /// <summary>
        /// Catalog ids already warned about a missing seat, so each one warns only once.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<string> warned = new System.Collections.Generic.HashSet<string>();

        /// <summary>
        /// Returns the number of items bound on this call. Items already bound for their current id
        /// add nothing.
        /// </summary>
        public static int Tick()
        {
            var n = 0;
            var pool = PlacedFurniture.All;
            for (var i = 0; i < pool.Count; i++)
                if (Bind(pool[i])) n++;
            return n;
        }

        public static bool Bind(PlacedFurniture item)
        {
            if (item == null || !item.IsSpawned) return false;
            var cat = item.CatalogIdText;
            if (string.IsNullOrEmpty(cat)) return false;
            var id = item.NetworkObjectId;
            var marker = item.GetComponent<InteractablesBound>();
            // Already bound for this id: no work and no count.
            if (marker != null && marker.ObjectId == id) return false;
            if (marker == null) marker = item.gameObject.AddComponent<InteractablesBound>();
            marker.ObjectId = id;

            var root = item.transform;
            var entry = InteractCatalog.Find(cat);

            scratch.Clear();
            Collect(root, InteractCatalog.IsTap, scratch);
            // With no named Tap children, the catalog entry supplies positions. The first tap is
            // named Tap and later ones Tap_2, Tap_3, and so on. Each tap that has a drain position
            // also gets a drain marker with the matching suffix.
            if (scratch.Count == 0 && entry != null)
            {
                for (var i = 0; i < entry.Taps.Length; i++)
                {
                    var p = Marker(root, i == 0 ? InteractCatalog.TapName : InteractCatalog.TapName + "_" + (i + 1), entry.Taps[i]);
                    if (i < entry.Drains.Length)
                        Marker(root, i == 0 ? InteractCatalog.DrainName : InteractCatalog.DrainName + "_" + (i + 1), entry.Drains[i]);
                    scratch.Add(p);
                }
            }

            marker.Taps = scratch.Count;
            for (var i = 0; i < scratch.Count; i++)
                Attach(scratch[i], root, InteractAction.Water, InteractKey.Furniture(id, InteractAction.Water, i));

            scratch.Clear();
            Collect(root, InteractCatalog.IsFlush, scratch);
            if (scratch.Count == 0 && entry != null)
                for (var i = 0; i < entry.Flush.Length; i++)
                    scratch.Add(Marker(root, InteractCatalog.FlushName, entry.Flush[i]));

            marker.Flushes = scratch.Count;
            for (var i = 0; i < scratch.Count; i++)
                Attach(scratch[i], root, InteractAction.Flush, InteractKey.Furniture(id, InteractAction.Flush, i));

            var lights = new System.Collections.Generic.List<Light>();
            // Inactive children count too. Directional lights are skipped here, as in
            // CozyLamp.Collect.
            foreach (var l in root.GetComponentsInChildren<Light>(true))
                if (l.type != LightType.Directional) lights.Add(l);
            if (lights.Count > 0)
            {
                // The whole item shares one light key with index 0, driven by a single CozyLamp on
                // the root.
                var key = InteractKey.Furniture(id, InteractAction.Light, 0);
                var lamp = root.GetComponent<CozyLamp>();
                if (lamp == null) lamp = root.gameObject.AddComponent<CozyLamp>();
                lamp.Bind(key);
                var switchT = FindDeep(root, InteractCatalog.LampPointName);
                if (switchT == null)
                {
                    var center = Vector3.zero;
                    // The switch goes at the average of the lights' positions in the root's space.
                    // For example, lights at (0, 1, 0) and (0, 2, 0) put it at (0, 1.5, 0).
                    foreach (var l in lights) center += root.InverseTransformPoint(l.transform.position);
                    switchT = Marker(root, InteractCatalog.LampPointName, center / lights.Count);
                }

                Attach(switchT, root, InteractAction.Light, key);
                marker.Lamps = 1;
            }

            var extra = 0;
            foreach (var it in root.GetComponentsInChildren<Interactable>(true))
            {
                // Only unbound networked interactables, or ones this item bound for an earlier id,
                // are taken; Local and None stay off the network.
                if (it.Key.IsValid && (it.ownerRoot != root || it.Key.ObjectId == id) || it.action == InteractAction.None || it.action == InteractAction.Local) continue;
                it.ownerRoot = root;
                // Indices start at 8, which keeps these keys apart from the tap and flush indices
                // above while an item has fewer than 8 of each.
                it.Bind(InteractKey.Furniture(id, it.action, 8 + extra));
                extra++;
            }

            // Seats cannot be added here, so a catalog entry with a seat but no SeatAnchor child
            // only logs a warning. warned.Add limits that to once per catalog id.
            if (entry != null && entry.HasSeat && root.GetComponentInChildren<SeatAnchor>(true) == null && warned.Add(cat))
                Debug.LogWarning("[RalteVio] interact: у " + cat + " нет места SeatAnchor — переимпортируйте мебель (RalteVio/Import Furniture Art (W5)) или RalteVio/Interactables/Setup In Prefabs; посадку нельзя добавить в рантайме (сетевой компонент)");

            if (marker.Taps + marker.Flushes + marker.Lamps + extra > 0)
                Debug.Log("[RalteVio] interact furniture " + cat + "#" + id + " taps=" + marker.Taps + " flush=" + marker.Flushes + " lamps=" + marker.Lamps + " extra=" + extra);
            // Returns true even when nothing was found, since the item is now marked for this id.
            return true;
        }

        /// <summary>
        /// Reuses an Interactable on the marker with the same action, so rebinding for a new id
        /// changes its key instead of stacking components.
        /// </summary>
        static void Attach(Transform marker, Transform root, InteractAction action, InteractKey key)
        {
            Interactable interactable = null;
            foreach (var existing in marker.GetComponents<Interactable>())
                if (existing.action == action) { interactable = existing; break; }
            if (interactable == null)
            {
                interactable = marker.gameObject.AddComponent<Interactable>();
                interactable.action = action;
            }

            interactable.ownerRoot = root;
            interactable.Bind(key);
        }

        /// <summary>
        /// Searches all descendants, inactive ones included, but not the root itself.
        /// </summary>
        static void Collect(Transform root, System.Func<string, bool> match, System.Collections.Generic.List<Transform> into)
        {
            foreach (var t in root.GetComponentsInChildren<Transform>(true))
            {
                if (t == root) continue;
                if (match(t.name)) into.Add(t);
            }
        }

        /// <summary>
        /// Finds a direct child by name or creates one, then resets its local position and rotation
        /// on every call.
        /// </summary>
        public static Transform Marker(Transform root, string name, Vector3 pos)
        {
            var t = root.Find(name);
            if (t == null) { t = new GameObject(name).transform; t.SetParent(root, false); }
            t.localPosition = pos;
            t.localRotation = Quaternion.identity;
            return t;
        }

        /// <summary>
        /// Depth-first search that checks t itself first and returns the first match in child
        /// order, or null.
        /// </summary>
        public static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name) return t;
            for (var i = 0; i < t.childCount; i++)
            {
                var f = FindDeep(t.GetChild(i), name);
                if (f != null) return f;
            }

            return null;
        }
    }

    public static class InteractCatalog
    {
        /// <summary>
        /// Positions are in the furniture root's local space. Empty arrays by default let Bind loop
        /// safely over entries that have none of a kind.
        /// </summary>
        public sealed class Entry
        {
            public bool HasSeat;
            public Vector3 Seat;
            public Vector3 Exit;
            public Vector3[] Taps = new Vector3[0];
            public Vector3[] Drains = new Vector3[0];
            public Vector3[] Flush = new Vector3[0];
        }

        /// <summary>
        /// Keyed by catalog id text; only these ids get fallback markers or a seat check.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<string, Entry> entries = new System.Collections.Generic.Dictionary<string, Entry>
        {
            { "sink_cabinet_01", new Entry { Taps = new[] { new Vector3(0f, 1.06f, -0.075f) }, Drains = new[] { new Vector3(0f, 0.735f, -0.075f) } } },
            { "bath_sink_01", new Entry { Taps = new[] { new Vector3(0f, 1.01f, -0.03f) }, Drains = new[] { new Vector3(0f, 0.865f, -0.03f) } } },
            { "bathtub_01", new Entry { Taps = new[] { new Vector3(0.585f, 0.725f, 0f) }, Drains = new[] { new Vector3(0.585f, 0.18f, 0f) } } },
            { "kitchen_counter_01", new Entry { Taps = new[] { new Vector3(0.3f, 1.05f, -0.095f) }, Drains = new[] { new Vector3(0.3f, 0.745f, -0.095f) } } },
            { "toilet_01", new Entry { Flush = new[] { new Vector3(0f, 0.786f, -0.235f) }, HasSeat = true, Seat = new Vector3(0f, 0.256f, 0.03f), Exit = new Vector3(0f, 0f, 0.72f) } },
        };

        /// <summary>
        /// Returns null for a null, empty or unknown id.
        /// </summary>
        public static Entry Find(string catalogId) => string.IsNullOrEmpty(catalogId) || !entries.TryGetValue(catalogId, out var e) ? null : e;
        public static System.Collections.Generic.IEnumerable<string> Ids => entries.Keys;

        public const string TapName = "Tap";
        public const string DrainName = "TapDrain";
        public const string FlushName = "Flush";
        public const string LampPointName = "LampSwitch";

        /// <summary>
        /// Accepts Tap, Tap_2 or Tap.001. It rejects Tapestry, and anything starting with TapDrain,
        /// whose prefix is also Tap.
        /// </summary>
        public static bool IsTap(string name)
        {
            if (string.IsNullOrEmpty(name) || !name.StartsWith(TapName) || name.StartsWith(DrainName)) return false;
            return name.Length == TapName.Length || name[TapName.Length] == '_' || name[TapName.Length] == '.';
        }

        /// <summary>
        /// Matches any name starting with TapDrain, with no check on what follows.
        /// </summary>
        public static bool IsDrain(string name)
        {
            return !string.IsNullOrEmpty(name) && name.StartsWith(DrainName);
        }

        /// <summary>
        /// Same shape as IsTap: Flush, Flush_2 and Flush.001 match, but Flusher does not.
        /// </summary>
        public static bool IsFlush(string name)
        {
            if (string.IsNullOrEmpty(name) || !name.StartsWith(FlushName)) return false;
            return name.Length == FlushName.Length || name[FlushName.Length] == '_' || name[FlushName.Length] == '.';
        }
    }
}
