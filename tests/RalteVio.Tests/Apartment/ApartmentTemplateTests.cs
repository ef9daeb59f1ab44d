/*
 * Checks how ApartmentTemplate reads, repairs and validates its JSON, and what it derives from it.
 * Most tests start from the Base JSON, optionally changed through JSON paths by Edited. They then
 * call Parse, Validate, the plan-to-world mapping, or BuildFloor and the ApartmentFloor queries.
 * Findings are matched as exact strings, so rewording a Validate message breaks the matching row.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using RalteVio.Shared.Apartment;
using UnityEngine;
using Xunit;

namespace RalteVio.Tests.Apartment
{
    // ApartmentTemplate: Parse -> Normalize -> Validate, plan -> world, BuildFloor and the floor queries.
    public class ApartmentTemplateTests
    {
        // Two rooms a (4x3) and b (3x3) joined by a door in the wall x = 4; a window in the south wall.
        internal const string Base = @"{
 'schema': 1, 'id': 't', 'name': 'Test', 'wall_height': 2.7, 'wall_thickness': 0.12,
 'existing_living_room': { 'anchor': [2, 1], 'yaw': 90 },
 'rooms': [
  { 'id': 'a', 'polygon': [[0,0],[4,0],[4,3],[0,3],[0,0]], 'wall': 'paint' },
  { 'id': 'b', 'polygon': [[4,0],[7,0],[7,3],[4,3]], 'height': 0, 'wall': 'tile_white' } ],
 'walls': [
  { 'a': [4,0], 'b': [4,3], 'openings': [ { 'type': 'door', 'offset': 1.5, 'width': 0.9, 'height': 2.1, 'sill': 0, 'prefab': 'door_a' } ] },
  { 'a': [0,0], 'b': [4,0], 'openings': [ { 'type': 'window', 'offset': 2, 'width': 1.2, 'height': 1.2, 'sill': 0.9 } ] } ],
 'lights': [ { 'room': 'a', 'pos': [2, 2.5, 1.5] } ],
 'spawns': [ { 'pos': [2, 0, 1.5], 'yaw': 0 } ]
}";

        /// <summary>
        /// Takes path/value pairs such as ("rooms[1].height", "7"). Each path is found with
        /// SelectToken and its token replaced by the parsed value; the loop bound skips a trailing
        /// unpaired entry. The edited JSON must still parse without error.
        /// </summary>
        internal static ApartmentTemplate Edited(params string[] pathValue)
        {
            var j = JObject.Parse(Base);
            for (int i = 0; i + 1 < pathValue.Length; i += 2)
                j.SelectToken(pathValue[i]).Replace(JToken.Parse(pathValue[i + 1]));
            var t = ApartmentTemplate.Parse(j.ToString(), out string error);
            Assert.Null(error);
            return t;
        }

        static void Near(Vector2 want, Vector2 got) { Assert.Equal(want.x, got.x, 3); Assert.Equal(want.y, got.y, 3); }

        [Fact]
        public void ParsedTemplateValidatesAndMapsPlanToWorld()
        {
            var t = ApartmentTemplate.Parse(Base, out string error);
            Assert.Null(error);
            Assert.Empty(t.Validate());
            // The closing [0,0] repeats the first point and is dropped, which leaves 4 points.
            Assert.Equal(4, t.Rooms[0].Polygon.Length); // closing point trimmed
            // anchor (2,1), yaw 90: plan (3,1) -> world (0,-1); height passes through
            Near(new Vector2(0, -1), t.ToWorld(new Vector2(3, 1)));
            var w3 = t.ToWorld(new Vector3(3, 1.2f, 1));
            Near(new Vector2(0, 1.2f), new Vector2(w3.x, w3.y));
            Assert.Equal(-1f, w3.z, 3);
            // Yaw 90 turns a plan offset (x, z) into (z, -x). The plan origin's offset (-2,-1)
            // from the anchor therefore becomes (-1, 2), which is where the root sits.
            var root = t.RootPosition;
            Near(new Vector2(-1, 2), new Vector2(root.x, root.z));
        }

        [Theory]
        [InlineData("", "empty json")]
        [InlineData(null, "empty json")]
        [InlineData("null", "null template")]
        [InlineData("{ 'rooms': [", null)]
        public void ParseRefusesWithAMessage(string json, string expected)
        {
            // Empty or null text, a JSON null and truncated JSON all give a null template plus a
            // message. The parser's wording for the truncated case is not pinned.
            Assert.Null(ApartmentTemplate.Parse(json, out string error));
            Assert.False(string.IsNullOrEmpty(error));
            if (expected != null) Assert.Equal(expected, error);
        }

        [Fact]
        public void ParseNormalizesPolygonsAndCollections()
        {
            // 'tri' ends on its first point and is trimmed to 3 points, while 'open' keeps its 3.
            // The null openings and lights and the missing spawns all become non-null.
            var t = ApartmentTemplate.Parse(@"{ 'rooms': [ { 'id': 'tri', 'polygon': [[0,0],[1,0],[0,1],[0,0]] },
                { 'id': 'open', 'polygon': [[0,0],[1,0],[0,1]] } ],
                'walls': [ { 'a': [0,0], 'b': [1,0], 'openings': null } ], 'lights': null }", out string error);
            Assert.Null(error);
            Assert.Equal(3, t.Rooms[0].Polygon.Length);
            Assert.Equal(3, t.Rooms[1].Polygon.Length);
            Assert.NotNull(t.Walls[0].Openings);
            Assert.NotNull(t.Lights);
            Assert.NotNull(t.Spawns);
        }

        // Each row is one edit of Base and the finding it must produce ("" = still valid).
        [Theory]
        [InlineData("schema", "2", "schema: expected 1, got 2")]
        [InlineData("id", "''", "id: empty")]
        [InlineData("wall_height", "1.7", "wall_height: 1.7 not in 1.8..6")]
        [InlineData("wall_thickness", "0.7", "wall_thickness: 0.7 not in 0.02..0.6")]
        [InlineData("rooms", "[]", "rooms: empty")]
        [InlineData("rooms[1].id", "'a'", "rooms[1].id: duplicate 'a'")]
        [InlineData("rooms[1].polygon", "[[4,0],[7,0]]", "room 'b': polygon needs >= 3 points")]
        [InlineData("rooms[1].polygon[2]", "[7]", "room 'b': polygon point is not [x, z]")]
        [InlineData("rooms[1].polygon", "[[4,0],[5,0],[7,0]]", "room 'b': polygon has no area (not closed)")]
        [InlineData("rooms[1].polygon", "[[4,0],[7,0],[4,3],[6,3]]", "room 'b': polygon self-intersects")]
        [InlineData("rooms[1].polygon", "[[4,0],[5,0],[5,3],[4,3]]", "room 'b': clear width below 0.9 m (0.88)")]
        [InlineData("rooms[1].polygon", "[[4,0],[5.02,0],[5.02,3],[4,3]]", "")] // exactly 0.9 clear
        [InlineData("rooms[1].height", "7", "room 'b': height 7 not in 1.8..6")]
        [InlineData("walls[0].a", "[4]", "walls[0]: a/b must be [x, z]")]
        [InlineData("walls[0].b", "[4,0.02]", "walls[0]: zero length")]
        [InlineData("walls[1].openings[0].type", "'hatch'", "walls[1].openings[0]: unknown type 'hatch'")]
        [InlineData("walls[1].openings[0].height", "0", "walls[1].openings[0]: width/height must be > 0")]
        [InlineData("walls[1].openings[0].offset", "3.5", "walls[1].openings[0]: outside the wall (centre 3.5 ± 0.6, length 4)")]
        [InlineData("walls[1].openings[0].sill", "1.6", "walls[1].openings[0]: sill + height above the wall")]
        [InlineData("walls[0].openings[0].sill", "5", "")] // a door starts at the floor
        [InlineData("walls[0].openings[0].width", "0.85", "walls[0].openings[0]: door narrower than 0.9 m")]
        [InlineData("walls[0].openings[0].height", "1.85", "walls[0].openings[0]: door lower than 1.9 m")]
        [InlineData("walls[1].openings", "[{'type':'window','offset':1,'width':1.2,'height':1,'sill':1},{'type':'window','offset':2,'width':1.2,'height':1,'sill':1}]",
            "walls[1].openings[1]: overlaps another opening")]
        [InlineData("walls[1].openings", "[{'type':'window','offset':1,'width':1.2,'height':1,'sill':1},{'type':'window','offset':2.2,'width':1.2,'height':1,'sill':1}]", "")]
        [InlineData("walls[0].openings", "[]", "room 'b': no door to room 'a'")]
        [InlineData("lights[0].room", "'x'", "lights[0]: unknown room 'x'")]
        [InlineData("lights[0].pos", "[1,2]", "lights[0]: pos must be [x, y, z]")]
        [InlineData("spawns", "[]", "spawns: empty")]
        [InlineData("spawns[0].pos", "[2,0]", "spawns[0]: pos must be [x, y, z]")]
        [InlineData("spawns[0].pos", "[0.15,0,1.5]", "spawns[0]: not on the floor")] // inside, but within the 0.15 margin
        public void ValidateReportsEachFinding(string path, string value, string expected)
        {
            // With thickness 0.12 each side loses 0.06, so a 1 m room is 0.88 clear and a 1.02 m
            // one is exactly 0.9. A 1.2 m window centred at 3.5 reaches 4.1 on a 4 m wall. A sill
            // of 1.6 plus a height of 1.2 gives 2.8, above the 2.7 wall. Windows at 1 and 2
            // overlap over 1.4..1.6, while at 2.2 they only touch at 1.6.
            var errors = Edited(path, value).Validate();
            // An empty expected string means no findings at all; otherwise the row only checks
            // that the message is present.
            if (expected == "") Assert.Empty(errors);
            else Assert.Contains(expected, errors);
        }

        [Fact]
        public void ConnectivityAndSpawnFloorRunOnlyOnAnOtherwiseValidTemplate()
        {
            // Three problems are introduced, but only the schema finding appears. The door and
            // spawn-floor checks run only when nothing else was found.
            var errors = Edited("schema", "2", "walls[0].openings", "[]", "spawns[0].pos", "[20,0,20]").Validate();
            Assert.Equal(new[] { "schema: expected 1, got 2" }, errors);
        }

        [Fact]
        public void HeightAndThicknessFallBackForNaN()
        {
            var t = ApartmentTemplate.Parse(Base, out _);
            // A NaN height falls back to the template's wall height, and a NaN thickness to the
            // template thickness; a set height is used as is.
            Assert.Equal(t.WallHeight, t.RoomHeight(new ApartmentRoom { Height = float.NaN }));
            Assert.Equal(2.4f, t.RoomHeight(new ApartmentRoom { Height = 2.4f }));
            Assert.Equal(t.WallThickness, t.WallThicknessOf(new ApartmentWall { Thickness = float.NaN }));
        }

        [Fact]
        public void BuiltFloorAnswersPointQueriesInWorldSpace()
        {
            var t = ApartmentTemplate.Parse(Base, out _);
            var floor = t.BuildFloor();
            Assert.Equal(new[] { "a", "b" }, floor.RoomIds);
            // Room b has height 0 in Base yet gets 2.7, so zero also falls back to the wall
            // height.
            Assert.Equal(new[] { 2.7f, 2.7f }, floor.CeilingHeights);
            Assert.Equal(1, floor.RoomIndexAt(t.ToWorld(new Vector2(5.5f, 1.5f))));
            Assert.True(floor.ContainsPoint(t.ToWorld(new Vector2(2, 1.5f)), 0.5f));
            // The clear polygons are inset by 0.06, so plan x 4 sits in the strip 3.94..4.06 that
            // belongs to neither room.
            Assert.False(floor.ContainsPoint(t.ToWorld(new Vector2(4, 1.5f)))); // the wall's own strip
            // clear polygons span plan 0.06..6.94 x 0.06..2.94; yaw 90 about anchor (2,1)
            var b = floor.ToBounds();
            // The clear area's centre, plan (3.5, 1.5), is (1.5, 0.5) from the anchor, and yaw 90
            // turns that into (0.5, -1.5). The rotation also swaps the extents, so 6.88 x 2.88
            // becomes 2.88 x 6.88.
            Near(new Vector2(0.5f, -1.5f), new Vector2(b.center.x, b.center.z));
            Near(new Vector2(2.88f, 6.88f), new Vector2(b.size.x, b.size.z));
        }

        [Fact]
        public void FloorMarginAndRectStayInsideOneRoom()
        {
            var floor = new ApartmentFloor();
            Assert.Equal(Vector3.zero, floor.ToBounds().size);
            floor.Add("long", new[] { new Vector2(0, 0), new Vector2(4, 0), new Vector2(4, 1), new Vector2(0, 1) }, 2.7f);
            floor.Add("next", new[] { new Vector2(4, 0), new Vector2(6, 0), new Vector2(6, 1), new Vector2(4, 1) }, 2.7f);
            Assert.Equal(0, floor.RoomIndexAt(new Vector2(4, 0.5f))); // shared edge: first room wins
            // Without a margin, (3.9, 0.5) counts as inside "long", but a 0.2 ring reaches x 4.1.
            Assert.True(floor.ContainsPoint(new Vector2(3.9f, 0.5f)));
            Assert.False(floor.ContainsPoint(new Vector2(3.9f, 0.5f), 0.2f)); // ring reaches into "next"
            // A 1.5 x 0.3 rectangle fits the 1 m deep room lying along x, but turned 90 degrees
            // its long side crosses the room's depth.
            Assert.True(floor.ContainsRect(new Vector2(2, 0.5f), new Vector2(1.5f, 0.3f), 0f, 0.1f));
            Assert.False(floor.ContainsRect(new Vector2(2, 0.5f), new Vector2(1.5f, 0.3f), 90f, 0.1f));
            // Coverage is judged per room, so a rectangle fails even though the two rooms together
            // hold it.
            Assert.False(floor.ContainsRect(new Vector2(3.5f, 0.5f), new Vector2(1f, 0.3f), 0f, 0f)); // straddles both
        }
    }
}
