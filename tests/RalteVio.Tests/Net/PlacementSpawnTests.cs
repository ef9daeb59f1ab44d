/*
 * Builds small scenes of colliders to check furniture placement and spawn-point choice.
 * Engine.Reset clears the scene first, the Box, Furniture and Marker helpers add objects,
 * PlacedFurniture.ValidatePlacement returns null or a reason code for a proposed footprint, and
 * SpawnPlacement.FindFree returns a spawn position with an out rotation. The shared scene is why
 * the class runs in the Engine collection.
 */
using RalteVio.Net;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace RalteVio.Tests.Net
{
    [Collection("Engine")]
    public class PlacementSpawnTests
    {
        /// <summary>
        /// Creates an object at the given position with a BoxCollider of the given size and local
        /// centre.
        /// </summary>
        static BoxCollider Box(string name, Vector3 at, Vector3 size, Vector3 center)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.center = center;
            return box;
        }

        static PlacedFurniture Furniture(string name, Vector3 at, bool flat = false)
        {
            // A 1 × 0.8 × 1 m box raised by half its height, so its bottom sits on the object's
            // origin.
            var box = Box(name, at, new Vector3(1f, 0.8f, 1f), new Vector3(0f, 0.4f, 0f));
            var f = box.gameObject.AddComponent<PlacedFurniture>();
            f.isFlat = flat;
            return f;
        }

        /// <summary>
        /// Checks the footprint at unit scale on the floor at (x, z) with the given yaw; self names
        /// a piece to skip, and flat marks the piece being placed as flat.
        /// </summary>
        static string Place(BoxCollider box, float x, float z, float yaw = 0f, PlacedFurniture self = null, bool flat = false) =>
            PlacedFurniture.ValidatePlacement(box, Vector3.one, new Vector3(x, 0f, z), yaw, self, flat);

        [Fact]
        public void Placement_RoomBoundsCollisionsAndIgnoredColliders()
        {
            // Clears objects left by earlier tests so only the colliders built here count.
            Engine.Reset();
            var table = Furniture("Table", new Vector3(2f, 0f, 0f));
            Furniture("Rug", new Vector3(-2f, 0f, 0f), flat: true);
            Box("Wall", new Vector3(0f, 0f, -4f), new Vector3(6f, 2.7f, 0.2f), new Vector3(0f, 1.35f, 0f));
            Box("FloorPlate", new Vector3(0f, 0f, 0f), new Vector3(20f, 0.06f, 20f), Vector3.zero);   // top at 3 cm
            var avatar = new GameObject("Avatar").AddComponent<CharacterController>();
            avatar.transform.position = new Vector3(0f, 0f, 3f);
            avatar.center = new Vector3(0f, 0.9f, 0f);
            avatar.radius = 0.3f;
            avatar.height = 1.8f;
            // The chair sits far off at z 6, so only its footprint, moved to each test spot, takes
            // part in the checks.
            BoxCollider chair = Furniture("Chair", new Vector3(0f, 0f, 6f)).footprint;

            // Non-finite yaw or position is refused before any bounds or collision check.
            Assert.Equal("bad_input", Place(chair, 0f, 0f, float.NaN));
            Assert.Equal("bad_input", Place(chair, float.PositiveInfinity, 0f));
            Assert.Equal("out_of_bounds", Place(chair, 9.6f, 0f));                 // the room is 19 m wide
            Assert.Null(Place(chair, 0f, 0f));                                     // the floor plate is under the 6 cm lift
            // The table spans x 1.5 to 2.5, so a chair centred at 2.5 covers 2 to 3 and overlaps,
            // while at 3 it only touches.
            Assert.Equal("collision", Place(chair, 2.5f, 0f));
            Assert.Null(Place(chair, 3f, 0f));                                     // flush against the table
            // Turned 45°, the chair's corner reaches about 0.71 m from its centre, to x ≈ 2.29,
            // inside the table.
            Assert.Equal("collision", Place(chair, 3f, 0.1f, 45f));                // turned, its corner cuts in
            Assert.Null(Place(table.footprint, 2.5f, 0f, 0f, table));              // a piece never hits itself
            Assert.Null(Place(chair, 2.5f, 0f, flat: true));                       // flat pieces are not checked
            Assert.Null(Place(chair, -2f, 0f));                                    // rugs do not block
            Assert.Null(Place(chair, 0f, 3f));                                     // avatars do not block
            // The wall covers z -4.1 to -3.9, and a chair at -3.7 reaches down to -4.2.
            Assert.Equal("collision", Place(chair, 0f, -3.7f));                    // walls do
            Assert.Null(Place(null, 2f, 0f));                                      // no footprint: bounds only
        }

        [Fact]
        public void Placement_RoomBoundsFromFloor()
        {
            // The floor bounds are 6 × 0.1 × 0.4 m centred at (1, 0, 2).
            Bounds b = PlacedFurniture.RoomBoundsFromFloor(new Bounds(new Vector3(1f, 0f, 2f), new Vector3(6f, 0.1f, 0.4f)));
            Assert.Equal(1.5f, b.center.y);
            Assert.Equal(5.8f, b.size.x, 4);                                     // 0.2 off, full size despite the name
            // 0.4 - 0.2 leaves 0.2, which is raised to the 0.5 minimum.
            Assert.Equal(0.5f, b.size.z, 4);                                     // never below 0.5
            // The room is 3 m tall, centred at 1.5 m.
            Assert.Equal(3f, b.size.y);
        }

        static SpawnPoint Marker(string name, Vector3 at, float yaw)
        {
            // Creates a SpawnPoint at the given position, turned by yaw about the vertical axis.
            var go = new GameObject(name);
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            return go.AddComponent<SpawnPoint>();
        }

        [Fact]
        public void Spawn_MarkersInNameOrderThenRingsThenFallback()
        {
            Engine.Reset();
            // With no markers the spot comes from the index alone, lifted 0.05 m above the floor
            // like every spot here.
            Assert.Equal(new Vector3(-0.5f, 0.05f, -3f), SpawnPlacement.FindFree(5, null, out _));   // no markers: row formula
            Marker("Spawn_B", new Vector3(3f, 0f, 0f), 90f);
            Marker("Spawn_A", new Vector3(0f, 0f, 0f), 0f);
            // SpawnPoint.All is ordered by name, so Spawn_A comes first though it was created
            // second.
            Assert.Equal("Spawn_A", SpawnPoint.All[0].name);

            Assert.Equal(new Vector3(0f, 0.05f, 0f), SpawnPlacement.FindFree(0, null, out Quaternion rot));
            Assert.Equal(0f, rot.eulerAngles.y, 3);
            // The start marker is |index| % marker count, so -3 picks Spawn_B, with its 90°
            // facing.
            Assert.Equal(new Vector3(3f, 0.05f, 0f), SpawnPlacement.FindFree(-3, null, out rot));  // |-3| % 2 = 1
            Assert.Equal(90f, rot.eulerAngles.y, 3);

            Furniture("RugOnA", Vector3.zero, flat: true);                                          // flat: still free
            Assert.Equal(new Vector3(0f, 0.05f, 0f), SpawnPlacement.FindFree(0, null, out _));
            Box("CrateOnA", Vector3.zero, new Vector3(0.3f, 1f, 0.3f), new Vector3(0f, 0.5f, 0f));
            // A solid crate on Spawn_A sends the search to the next marker in name order.
            Assert.Equal(new Vector3(3f, 0.05f, 0f), SpawnPlacement.FindFree(0, null, out _));     // next marker first

            Box("CrateOnB", new Vector3(3f, 0f, 0f), new Vector3(0.3f, 1f, 0.3f), new Vector3(0f, 0.5f, 0f));
            // Both taken: the rings around A; ring 0 (0.3 m) is too close to the crate, ring 1 (0.6 m) at 15° is free.
            Vector3 ring = SpawnPlacement.FindFree(0, null, out rot);
            // Ring 1 is 0.6 m from Spawn_A at 15°, giving x = 0.6·sin 15° and z = 0.6·cos 15°, and
            // the facing stays the marker's own.
            Assert.Equal(0.6f * Mathf.Sin(15f * Mathf.Deg2Rad), ring.x, 3);
            Assert.Equal(0.6f * Mathf.Cos(15f * Mathf.Deg2Rad), ring.z, 3);
            Assert.Equal(0f, rot.eulerAngles.y, 3);

            Box("Hall", new Vector3(1.5f, 0f, 0f), new Vector3(12f, 3f, 12f), new Vector3(0f, 1.5f, 0f));
            // All blocked: the start marker's own spot and facing, taken or not.
            Assert.Equal(new Vector3(3f, 0.05f, 0f), SpawnPlacement.FindFree(5, null, out rot));
            Assert.Equal(90f, rot.eulerAngles.y, 3);
        }
    }
}
