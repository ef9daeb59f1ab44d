/*
 * Reads a floorplan document from JSON, fills in missing parts, maps its plan coordinates into
 * world space and checks it. Parse deserializes the text and calls Normalize, and
 * LoadFromResources feeds Parse from a Unity text asset. Validate then walks the top-level values,
 * rooms, walls with their openings, door connectivity, lights and spawns in that order, collecting
 * messages instead of stopping at the first one. Later checks lean on earlier ones: connectivity
 * and the floor used for spawns run only when no earlier message was recorded, because they index
 * polygons and wall points without null checks. The small classes at the end are the JSON shapes
 * of each element.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;
using UnityEngine;

namespace RalteVio.Shared.Apartment
{
    // One floorplan document.
    //
    // The geometry is PLAN metres, not world metres. ToWorld() is the
    // conversion from plan to world space; everything validated here runs
    // in plan space.
    public sealed class ApartmentTemplate
    {
    /// <summary>
    /// Validate reports any document whose schema differs from this value; a missing schema field
    /// deserializes as 0 and so fails.
    /// </summary>
    public const int SchemaVersion = 1;
    public const string DefaultId = "studio4_v1";
    /// <summary>
    /// ResourcePath appends the id with no extension, which is the form Resources.Load expects.
    /// </summary>
    public const string ResourceFolder = "RalteVio/Apartment/templates/";

    // Narrowest clear width, in metres, of a room or a door.
    public const float MinPassage = 0.9f;

    [JsonProperty("schema")]            public int   Schema;
    [JsonProperty("id")]                public string Id;
    [JsonProperty("name")]              public string Name;
    /// <summary>
    /// These initializers are used when the JSON leaves the field out. Rooms and walls whose own
    /// height or thickness is 0 fall back to them.
    /// </summary>
    [JsonProperty("wall_height")]       public float WallHeight   = 2.7f;
    [JsonProperty("wall_thickness")]    public float WallThickness = 0.12f;
    [JsonProperty("existing_living_room")] public ApartmentAnchor ExistingLivingRoom;
    [JsonProperty("rooms")]             public List<ApartmentRoom>    Rooms  = new List<ApartmentRoom>();
    [JsonProperty("walls")]             public List<ApartmentWall>    Walls  = new List<ApartmentWall>();
    [JsonProperty("lights")]            public List<ApartmentLight>   Lights = new List<ApartmentLight>();
    [JsonProperty("spawns")]            public List<ApartmentSpawn>   Spawns = new List<ApartmentSpawn>();

    public static string ResourcePath(string id) { return ResourceFolder + id; }

    /// <summary>
    /// Returns null and sets error for an empty string, a JSON null, or any exception thrown while
    /// deserializing or normalizing. On success error stays null and the result is already
    /// normalized.
    /// </summary>
    public static ApartmentTemplate Parse(string json, out string error)
    {
        error = null;
        if (string.IsNullOrEmpty(json)) { error = "empty json"; return null; }
        try
        {
            var t = JsonConvert.DeserializeObject<ApartmentTemplate>(json);
            if (t == null) { error = "null template"; return null; }
            t.Normalize();
            return t;
        }
        catch (Exception e) { error = e.Message; return null; }
    }

    public static ApartmentTemplate LoadFromResources(string id, out string error)
    {
        error = null;
        // An id holding a slash, backslash or dot is refused, so the id stays a single name
        // directly under ResourceFolder.
        if (string.IsNullOrEmpty(id) || id.IndexOfAny(new[] { '/', '\\', '.' }) >= 0)
        {
            error = "bad template id '" + id + "'";
            return null;
        }
        var asset = Resources.Load<TextAsset>(ResourcePath(id));
        if (asset == null) { error = "no Resources/" + ResourcePath(id) + ".json"; return null; }
        return Parse(asset.text, out error);
    }

    // A closing duplicate of a polygon's first point is dropped and
    // missing collections are filled in.
    public void Normalize()
    {
        // An explicit JSON null overwrites the field initializers, so each list is recreated here;
        // later code iterates them without null checks.
        if (Rooms  == null) Rooms  = new List<ApartmentRoom>();
        if (Walls  == null) Walls  = new List<ApartmentWall>();
        if (Lights == null) Lights = new List<ApartmentLight>();
        if (Spawns == null) Spawns = new List<ApartmentSpawn>();
        foreach (var r in Rooms)
        {
            if (r == null || r.Polygon == null) continue;
            int n = r.Polygon.Length;
            // Example: five points whose fifth equals the first within 1e-5 become four points.
            // The n >= 4 test keeps a trimmed outline at three or more points. Points that are not
            // finite [x, z] pairs are left for Validate to report.
            if (n >= 4 && IsPoint(r.Polygon[0]) && IsPoint(r.Polygon[n - 1]) &&
                Mathf.Abs(r.Polygon[0][0] - r.Polygon[n - 1][0]) < 1e-5f &&
                Mathf.Abs(r.Polygon[0][1] - r.Polygon[n - 1][1]) < 1e-5f)
            {
                var trimmed = new float[n - 1][];
                Array.Copy(r.Polygon, trimmed, n - 1);
                r.Polygon = trimmed;
            }
        }
        // Openings get the same treatment, since Validate and ValidateConnectivity loop over them
        // directly.
        foreach (var w in Walls)
            if (w != null && w.Openings == null) w.Openings = new List<ApartmentOpening>();
    }

    // ---- plan <-> world -------------------------------------------------

    // The existing living room's anchor and yaw; without one the plan
    // origin is the world origin and there is no rotation.
    Vector2 AnchorPoint { get { return ExistingLivingRoom == null || !IsPoint(ExistingLivingRoom.Anchor)
        ? Vector2.zero : P(ExistingLivingRoom.Anchor); } }
    public  float AnchorYaw { get { return ExistingLivingRoom == null ? 0f : ExistingLivingRoom.Yaw; } }

    // A plan point taken relative to the anchor and rotated by the
    // anchor's yaw.
    public Vector2 ToWorld(Vector2 p)
    {
        // The point is translated so the anchor becomes the origin, then rotated by the yaw.
        // Example with anchor (2, 1) and yaw 90: c = 0 and s = 1, so plan (3, 1) gives d = (1, 0)
        // and world (0, -1). That is +x turning to -z, the same turn Quaternion.Euler(0, 90, 0)
        // applies.
        Vector2 d = p - AnchorPoint;
        float rad = AnchorYaw * Mathf.Deg2Rad;
        float c = Mathf.Cos(rad), s = Mathf.Sin(rad);
        return new Vector2(d.x * c + d.y * s, -d.x * s + d.y * c);
    }
    public Vector3 ToWorld(Vector3 p)
    {
        // y (height above the floor) stays as it is, only x and z go
        // through the conversion.
        var v = ToWorld(new Vector2(p.x, p.z));
        return new Vector3(v.x, p.y, v.y);
    }
    /// <summary>
    /// The plan origin in world space, which is the rotated negative anchor. A transform with
    /// RootPosition and RootRotation maps a local plan point p to ToWorld(p), since R(-anchor) +
    /// R(p) = R(p - anchor).
    /// </summary>
    public Vector3    RootPosition { get { var v = ToWorld(Vector2.zero); return new Vector3(v.x, 0f, v.y); } }
    public Quaternion RootRotation { get { return Quaternion.Euler(0f, AnchorYaw, 0f); } }

    // ---- derived quantities ----------------------------------------------

    public float RoomHeight(ApartmentRoom room)
    {
        // The negated comparison also sends NaN to the fallback. Any height of 0.5 m or less,
        // including the 0 that means "use the global value", gives WallHeight.
        return room == null || !(room.Height > 0.5f) ? WallHeight : room.Height;
    }

    public float WallThicknessOf(ApartmentWall w)
    {
        // Same pattern as RoomHeight: a thickness of 0.001 or less, or NaN, gives the global
        // WallThickness.
        return w == null || !(w.Thickness > 0.001f) ? WallThickness : w.Thickness;
    }

    public float WallHeightOf(ApartmentWall w)
    {
        return w == null || !(w.Height > 0.5f) ? WallHeight : w.Height;
    }

    public ApartmentRoom FindRoom(string id)
    {
        // A linear scan that returns the first match, so with duplicate ids the later rooms are
        // never found; Validate reports such duplicates.
        foreach (var r in Rooms)
            if (r != null && r.Id == id) return r;
        return null;
    }

    // Clear space inside a room: the polygon inset by half the global wall
    // thickness, in PLAN space.
    public Vector2[] ClearPolygon(ApartmentRoom room)
    {
        // Null unless the room has at least three finite points. The inset always uses the global
        // WallThickness, not the thickness of any particular bordering wall.
        if (room == null || room.Polygon == null || room.Polygon.Length < 3) return null;
        foreach (var p in room.Polygon) if (!IsPoint(p)) return null;
        return Polygon2D.Inset(Points(room.Polygon), WallThickness * 0.5f);
    }

    // ---- validation -----------------------------------------------------

    public static Vector2 OpeningSpan(ApartmentOpening o)
    {
        // Example: offset 1.5 and width 0.9 give (1.05, 1.95), measured from the wall's A end. A
        // null opening gives the empty span (0, 0).
        float half = o != null ? o.Width * 0.5f : 0f;
        float off  = o != null ? o.Offset : 0f;
        return new Vector2(off - half, off + half);
    }

    // The floor surfaces in world space: each room's clear polygon passed
    // through ToWorld, at the room's height.
    public ApartmentFloor BuildFloor()
    {
        var floor = new ApartmentFloor();
        foreach (var r in Rooms)
        {
            // Rooms that fail the polygon checks are skipped silently, so a caller outside
            // Validate gets a floor with fewer entries instead of an error.
            if (r == null || r.Polygon == null || r.Polygon.Length < 3) continue;
            var clear = ClearPolygon(r);
            if (clear == null) continue;
            var world = new Vector2[clear.Length];
            for (int i = 0; i < world.Length; i++) world[i] = ToWorld(clear[i]);
            // RoomHeight turns a room height of 0 into the template's wall height.
            floor.Add(r.Id, world, RoomHeight(r));
        }
        return floor;
    }

    // All findings collected, never thrown one at a time: a designer
    // wants the whole list. Empty list = the template is valid.
    public List<string> Validate()
    {
        var errors = new List<string>();

        if (Schema != SchemaVersion)
            errors.Add("schema: expected " + SchemaVersion + ", got " + Schema);
        if (string.IsNullOrEmpty(Id))
            errors.Add("id: empty");
        // The range test is written as !(in range) so that NaN also fails.
        if (!(WallHeight >= 1.8f && WallHeight <= 6f))
            errors.Add("wall_height: " + F(WallHeight) + " not in 1.8..6");
        if (!(WallThickness >= 0.02f && WallThickness <= 0.6f))
            errors.Add("wall_thickness: " + F(WallThickness) + " not in 0.02..0.6");

        if (Rooms.Count == 0) errors.Add("rooms: empty");
        var seen = new HashSet<string>();
        for (int i = 0; i < Rooms.Count; i++)
        {
            var r = Rooms[i];
            string where = "rooms[" + i + "]";
            if (r == null) { errors.Add(where + ": null"); continue; }
            if (string.IsNullOrEmpty(r.Id)) errors.Add(where + ".id: empty");
            else if (!seen.Add(r.Id)) errors.Add(where + ".id: duplicate '" + r.Id + "'");
            where = "room '" + r.Id + "'";
            // A room with too few points skips every remaining check for that room, including its
            // height check.
            if (r.Polygon == null || r.Polygon.Length < 3)
            {
                errors.Add(where + ": polygon needs >= 3 points");
                continue;
            }
            bool ok = true;
            foreach (var p in r.Polygon) if (!IsPoint(p)) { ok = false; break; }
            if (!ok) { errors.Add(where + ": polygon point is not [x, z]"); continue; }
            var poly = Points(r.Polygon);
            // An area under 0.01 m² is reported as unclosed. The self-intersection and width
            // checks run only on polygons that pass this test.
            if (Mathf.Abs(Polygon2D.SignedArea(poly)) < 0.01f)
                errors.Add(where + ": polygon has no area (not closed)");
            else if (Geometry2D.SelfIntersects(poly))
                errors.Add(where + ": polygon self-intersects");
            else
            {
                // Clear width is the narrowest width minus one full wall thickness, half from each
                // side. Example: a narrowest width of 1.0 with 0.12 walls leaves 0.88, below
                // 0.899, so it is reported; a width of 1.02 leaves 0.9 and passes.
                float clear = Geometry2D.MinWidth(poly) - WallThickness;
                if (clear < MinPassage - 1e-3f)
                    errors.Add(where + ": clear width below " + F(MinPassage) + " m (" + F(clear) + ")");
            }
            // A height of exactly 0 means "use wall_height" and is not range-checked.
            if (r.Height != 0f && !(r.Height >= 1.8f && r.Height <= 6f))
                errors.Add(where + ": height " + F(r.Height) + " not in 1.8..6");
        }

        for (int wi = 0; wi < Walls.Count; wi++)
        {
            var w = Walls[wi];
            string where = "walls[" + wi + "]";
            if (w == null) { errors.Add(where + ": null"); continue; }
            // Walls with bad endpoints or near-zero length skip the checks on their openings.
            if (!IsPoint(w.A) || !IsPoint(w.B)) { errors.Add(where + ": a/b must be [x, z]"); continue; }
            float length = (P(w.B) - P(w.A)).magnitude;
            if (length < 0.05f) { errors.Add(where + ": zero length"); continue; }
            float wallHeight = WallHeightOf(w);
            var spans = new List<Vector2>();
            for (int oi = 0; oi < w.Openings.Count; oi++)
            {
                var o = w.Openings[oi];
                string owhere = where + ".openings[" + oi + "]";
                if (o == null) { errors.Add(owhere + ": null"); continue; }
                bool isDoor = o.IsDoor;
                // The comparison is case-sensitive, so "Window" is reported as unknown. An opening
                // of unknown type is still checked as a window below.
                if (!isDoor && o.Type != "window") errors.Add(owhere + ": unknown type '" + o.Type + "'");
                if (!(o.Width > 0f) || !(o.Height > 0f)) { errors.Add(owhere + ": width/height must be > 0"); continue; }
                var span = OpeningSpan(o);
                // There is a 1 mm tolerance at both ends. Example: a 0.9 m opening at offset 0.44
                // spans -0.01..0.89 and is reported as outside the wall.
                if (span.x < -1e-3f || span.y > length + 1e-3f)
                    errors.Add(owhere + ": outside the wall (centre " + F(o.Offset) + " ± " + F(o.Width * 0.5f) + ", length " + F(length) + ")");
                // Doors are measured from the wall base whatever their sill field holds.
                float sill = isDoor ? 0f : o.Sill;
                if (sill < 0f || sill + o.Height > wallHeight + 1e-3f)
                    errors.Add(owhere + ": sill + height above the wall");
                if (isDoor && o.Width < MinPassage - 1e-3f)
                    errors.Add(owhere + ": door narrower than " + F(MinPassage) + " m");
                if (isDoor && o.Height < 1.9f)
                    errors.Add(owhere + ": door lower than 1.9 m");
                // Each opening is compared only with the ones before it, so an overlap is reported
                // once, on the later opening. Spans that merely touch, such as 2.0..3.0 after
                // 1.0..2.0, pass because of the 1 mm tolerance.
                foreach (var other in spans)
                    if (span.x < other.y - 1e-3f && span.y > other.x + 1e-3f)
                    { errors.Add(owhere + ": overlaps another opening"); break; }
                spans.Add(span);
            }
        }

        // ValidateConnectivity reads every room polygon and wall point without null checks, so it
        // runs only when all the checks above found nothing.
        if (errors.Count == 0) ValidateConnectivity(errors);

        for (int li = 0; li < Lights.Count; li++)
        {
            var l = Lights[li];
            // Only the first three values of pos are required, and a light with no room id is
            // allowed.
            if (l == null || l.Pos == null || l.Pos.Length < 3) { errors.Add("lights[" + li + "]: pos must be [x, y, z]"); continue; }
            if (!string.IsNullOrEmpty(l.Room) && FindRoom(l.Room) == null)
                errors.Add("lights[" + li + "]: unknown room '" + l.Room + "'");
        }

        // Spawns are checked against the floor, which is only built once
        // everything before it is valid.
        if (Spawns.Count == 0) errors.Add("spawns: empty");
        // Any earlier message, including one about a light or an empty spawn list, leaves floor
        // null. Spawn positions are then checked only for their shape.
        ApartmentFloor floor = errors.Count == 0 ? BuildFloor() : null;
        for (int si = 0; si < Spawns.Count; si++)
        {
            var s = Spawns[si];
            if (s == null || s.Pos == null || s.Pos.Length < 3)
                errors.Add("spawns[" + si + "]: pos must be [x, y, z]");
            else if (floor != null && !floor.ContainsPoint(ToWorld(new Vector2(s.Pos[0], s.Pos[2])), 0.15f))
                errors.Add("spawns[" + si + "]: not on the floor");
        }

        return errors;
    }

    // The rooms have to be one network: from the first room you must be
    // able to reach every other through doors.
    void ValidateConnectivity(List<string> errors)
    {
        // Zero or one room counts as connected.
        if (Rooms.Count < 2) return;
        var polys = new List<Vector2[]>();
        foreach (var r in Rooms) polys.Add(Points(r.Polygon));
        var parent = new int[Rooms.Count];
        for (int i = 0; i < parent.Length; i++) parent[i] = i;
        // Union-find over room indices. find follows parent links to the set root and rewrites
        // each visited link to point straight at that root.
        Func<int, int> find = null;
        find = x => parent[x] == x ? x : (parent[x] = find(parent[x]));
        foreach (var w in Walls)
        {
            Vector2 a = P(w.A), dir = (P(w.B) - a).normalized;
            Vector2 left = new Vector2(-dir.y, dir.x);
            float half = WallThicknessOf(w) * 0.5f;
            foreach (var o in w.Openings)
            {
                // Windows never join rooms.
                if (!o.IsDoor) continue;
                // The probe starts at the opening's centre on the wall centreline.
                Vector2 mid = a + dir * o.Offset;
                // left is dir turned 90 degrees counter-clockwise, so the two probes look for a
                // room on each side of the wall. A door whose sides land in the same room, or in
                // no room, joins nothing.
                int inner = RoomAt(polys, mid, left, half);
                int outer = RoomAt(polys, mid, -left, half);
                if (inner >= 0 && outer >= 0 && inner != outer)
                    parent[find(inner)] = find(outer);
            }
        }
        // Every room must share a set with room 0. Each room that does not gets its own message
        // naming room 0, even if it is joined to other rooms that are also cut off.
        int root = find(0);
        for (int i = 1; i < Rooms.Count; i++)
            if (find(i) != root)
                errors.Add("room '" + Rooms[i].Id + "': no door to room '" + Rooms[0].Id + "'");
    }

    static int RoomAt(List<Vector2[]> polys, Vector2 mid, Vector2 normal, float half)
    {
        // Probes start 5 cm past the wall face and step outward by 5 cm, up to about 0.4 m past
        // it. The first polygon in list order that contains a probe wins, so where rooms overlap,
        // the earlier one is returned.
        for (float d = half + 0.05f; d <= half + 0.4f; d += 0.05f)
        {
            var p = mid + normal * d;
            for (int i = 0; i < polys.Count; i++)
                if (Polygon2D.Contains(polys[i], p, 1e-4f)) return i;
        }
        return -1;
    }

    /// <summary>
    /// Needs at least two finite values; any further entries are ignored.
    /// </summary>
    public static bool IsPoint(float[] p) { return p != null && p.Length >= 2 && !float.IsNaN(p[0]) && !float.IsNaN(p[1]) && !float.IsInfinity(p[0]) && !float.IsInfinity(p[1]); }
    public static Vector2 P(float[] p) { return new Vector2(p[0], p[1]); }
    public static Vector2[] Points(float[][] poly)
    {
        var pts = new Vector2[poly.Length];
        for (int i = 0; i < poly.Length; i++) pts[i] = P(poly[i]);
        return pts;
    }

    /// <summary>
    /// Uses the invariant culture with at most three decimals and trailing zeros dropped. For
    /// example, 0.9 prints as "0.9" and 0.8999 also prints as "0.9".
    /// </summary>
    static string F(float v) { return v.ToString("0.###", CultureInfo.InvariantCulture); }
    }

    // A room: the polygon is its floor outline in plan metres.
    public sealed class ApartmentRoom
    {
    [JsonProperty("id")]      public string Id;
    [JsonProperty("type")]    public string Type;    // living, bedroom, bathroom, kitchen, ...
    [JsonProperty("name")]    public string Name;
    [JsonProperty("polygon")] public float[][] Polygon; // [[x, z], ...] plan metres
    [JsonProperty("floor")]   public string Floor;
    [JsonProperty("ceiling")] public string Ceiling;
    [JsonProperty("wall")]    public string Wall;
    [JsonProperty("height")]  public float  Height;  // 0 = global wall_height
    }

    // One wall run with two faces: inner and outer.
    public sealed class ApartmentWall
    {
    [JsonProperty("a")]      public float[] A;       // plan endpoints [x, z]
    [JsonProperty("b")]      public float[] B;
    [JsonProperty("inner")]  public string Inner;
    [JsonProperty("outer")]  public string Outer;
    // Which rooms the two faces line.
    [JsonProperty("inner_room")] public string InnerRoom;
    [JsonProperty("outer_room")] public string OuterRoom;

    [JsonProperty("thickness")] public float Thickness; // 0 = global wall_thickness
    [JsonProperty("height")]    public float Height; // 0 = global wall_height
    [JsonProperty("openings")] public List<ApartmentOpening> Openings = new List<ApartmentOpening>();
    }

    // An opening in a wall. "door", "arch" and "passage" all count as
    // doors; anything else must be "window". Sill/height are measured
    // above the wall's own base.
    public sealed class ApartmentOpening
    {
    [JsonProperty("type")]   public string Type;   // door | arch | passage | window
    [JsonProperty("offset")] public float  Offset; // along the wall, from its A end
    [JsonProperty("width")]  public float  Width;
    [JsonProperty("height")] public float  Height;
    [JsonProperty("sill")]   public float  Sill;   // 0 for a door
    [JsonProperty("prefab")]  public string Prefab;
    [JsonProperty("flip")]   public bool   Flip;
    [JsonProperty("mirror")] public bool   Mirror;

    /// <summary>
    /// The comparison is case-sensitive; any other value, null included, counts as not a door.
    /// </summary>
    [JsonIgnore] public bool IsDoor { get { return Type == "door" || Type == "arch" || Type == "passage"; } }
    }

    // A light, optionally tied to a room by its id.
    public sealed class ApartmentLight
    {
    [JsonProperty("room")]      public string   Room;
    [JsonProperty("pos")]       public float[]  Pos;     // [x, y, z]
    [JsonProperty("prefab")]    public string   Prefab;
    [JsonProperty("color")]     public string   Color;
    [JsonProperty("intensity")] public float    Intensity;
    [JsonProperty("range")]     public float    Range;
    [JsonProperty("shadows")]   public bool     Shadows;
    [JsonProperty("yaw")]       public float    Yaw;
    }

    // A spawn point; it has to lie on the floor.
    public sealed class ApartmentSpawn
    {
    /// <summary>
    /// Holds [x, y, z]; Validate checks only x and z against the floor.
    /// </summary>
    [JsonProperty("pos")] public float[] Pos;
    [JsonProperty("yaw")] public float   Yaw;
    }

    // The place the apartment anchors to in the world.
    public sealed class ApartmentAnchor
    {
    [JsonProperty("anchor")] public float[] Anchor; // [x, z]
    [JsonProperty("yaw")]    public float   Yaw;    // degrees
    }
}
