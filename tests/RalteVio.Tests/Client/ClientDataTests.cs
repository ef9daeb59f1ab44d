/*
 * Checks the client's data and helpers against fixed expectations: the loaded audio bank against
 * the constant sound ids, the photo-frame border painter on a raw RGBA buffer, the reseat option
 * of visual copies, the photo camera's stop at a collider, and which mirror part gets a surface.
 * The scene tests call Engine.Reset first so objects from earlier tests do not leak in. The Engine
 * collection keeps these tests from running in parallel with others that share the engine.
 */
using System.Linq;
using System.Reflection;
using RalteVio.Client;
using RalteVio.Shared;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace RalteVio.Tests.Client
{
    /// <summary>The client's shipped data and the plain rules of its new helpers.</summary>
    [Collection("Engine")]
    public class ClientDataTests
    {
        [Fact]
        public void AudioBank_DefinesEverySoundTheGamePlays()
        {
            // A null error is required before the sounds are read. The id list must then have no
            // duplicates, because Distinct shrinks a list that has repeats.
            CozyAudioBank bank = CozyAudioBank.Load(out string error);
            Assert.Null(error);
            var ids = bank.Sounds.Select(s => s.Id).ToList();
            Assert.Equal(ids.Count, ids.Distinct().Count());
            // IsLiteral is true only for constants, so every public const of CozySound must name a
            // sound in the bank, and readonly statics are skipped.
            foreach (FieldInfo f in typeof(CozySound).GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.IsLiteral))
                Assert.Contains((string)f.GetValue(null), ids);
            foreach (var s in bank.Sounds)
            {
                Assert.NotEmpty(s.Files);
                // The prefix and the category must agree both ways: a music_ id outside music or
                // ambience fails, and so does a music or ambience sound without the prefix.
                bool track = s.Id.StartsWith("music_") || s.Id.StartsWith("amb_");
                Assert.Equal(track, s.Category == CozyAudioBank.CategoryMusic || s.Category == CozyAudioBank.CategoryAmbience);
                // Only tracks loop, plus the water tap loop as the single extra looping sound.
                Assert.Equal(track || s.Id == CozySound.WaterTapLoop, s.Loop);
            }
        }

        [Fact]
        public void PhotoFrame_BakesItsBordersIntoTheBuffer()
        {
            // The buffer holds width × height × 4 bytes, one RGBA quad per pixel, and starts all
            // zero.
            const int w = 100, h = 80;
            var rgba = new byte[w * h * 4];
            // With no frame the buffer must come back untouched.
            PhotoFrames.Apply(rgba, w, h, PhotoFrame.None);
            Assert.All(rgba, b => Assert.Equal(0, b));
            PhotoFrames.Borders(PhotoFrame.Polaroid, w, h, out int left, out int right, out int top, out int bottom);
            Assert.True(bottom > top && left == right && top == left);      // a polaroid's wide edge is at the bottom
            PhotoFrames.Apply(rgba, w, h, PhotoFrame.Polaroid);
            byte Red(int x, int y) => rgba[(y * w + x) * 4];                // rows from the bottom
            // Border pixels get red 247 and the inside stays 0. Each pair of asserts pins one edge
            // exactly: rows 0 to bottom-1 are painted and row bottom is not; the top border starts
            // at row h - top; the right border starts at column w - right; column left is already
            // inside.
            Assert.Equal(247, Red(50, bottom - 1));
            Assert.Equal(0, Red(50, bottom));
            Assert.Equal(247, Red(50, h - top));
            Assert.Equal(0, Red(50, h - top - 1));
            Assert.Equal(247, Red(w - right, 40));
            Assert.Equal(0, Red(left, 40));
        }

        /// <summary>
        /// Builds a lamp prefab whose single mesh child is lifted by liftedBy. The mesh bounds run
        /// from y 0 to 1 locally, so the renderer's lowest point is exactly liftedBy.
        /// </summary>
        static GameObject Prop(float liftedBy)
        {
            return Engine.CreatePrefab("Furniture_lamp", go =>
            {
                var part = new GameObject("Mesh", typeof(MeshFilter), typeof(MeshRenderer));
                part.transform.SetParent(go.transform, false);
                part.transform.localPosition = new Vector3(0f, liftedBy, 0f);
                part.GetComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0.5f, 0f), Vector3.one) };
            });
        }

        [Fact]
        public void VisualCopy_ReseatedStandsOnItsPivot()
        {
            Engine.Reset();
            // Without reseating, the copy keeps the 0.3 lift. With reseating, the bottom of the
            // bounds moves onto the pivot's height, whether the mesh floated above it (0.3) or
            // sank below it (-0.2).
            var kept = AvatarVisualCopy.Create(Prop(0.3f));
            Assert.Equal(0.3f, kept.GetComponentInChildren<Renderer>().bounds.min.y, 4);
            var seated = AvatarVisualCopy.Create(Prop(0.3f), reseatToGround: true);
            Assert.Equal(0f, seated.GetComponentInChildren<Renderer>().bounds.min.y, 4);
            var sunk = AvatarVisualCopy.Create(Prop(-0.2f), reseatToGround: true);
            Assert.Equal(0f, sunk.GetComponentInChildren<Renderer>().bounds.min.y, 4);
        }

        [Fact]
        public void PhotoCamera_StopsShortOfAWall()
        {
            Engine.Reset();
            var wall = new GameObject("Wall").AddComponent<BoxCollider>();
            wall.transform.position = new Vector3(0f, 1f, 2f);
            wall.size = new Vector3(4f, 3f, 0.2f);
            // The box is 0.2 thick around z 2, so its near face is at z 1.9. A move toward z 5
            // must stop Radius short of that face, with up to 0.02 allowed for the contact gap.
            Vector3 at = PhotoCameraBounds.Move(new Vector3(0f, 1f, 0f), new Vector3(0f, 1f, 5f), null);
            Assert.InRange(at.z, 1.9f - PhotoCameraBounds.Radius - 0.02f, 1.9f - PhotoCameraBounds.Radius);
            Assert.Equal(new Vector3(1f, 1f, 0f), PhotoCameraBounds.Move(Vector3.up, new Vector3(1f, 1f, 0f), null));   // free air
        }

        [Fact]
        public void Mirror_OnlyTheGlassGetsASurface_FramedAcrossItsThinAxis()
        {
            Engine.Reset();
            var root = new GameObject("Furniture_mirror_wall_01");
            root.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            // All three parts share the same thin 0.6 × 1.2 × 0.01 bounds, so only the name sets
            // the glass apart.
            foreach (string part in new[] { "MirrorFrame", "Mirror", "Shelf" })
            {
                var go = new GameObject(part, typeof(MeshFilter), typeof(MeshRenderer));
                go.transform.SetParent(root.transform, false);
                go.GetComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(0.6f, 1.2f, 0.01f)) };
            }
            // The result counts surfaces added: the first call adds one, and a second call on the
            // same tree adds none.
            Assert.Equal(1, MirrorSurface.EnsureUnder(root));
            Assert.Equal(0, MirrorSurface.EnsureUnder(root));
            var mirror = root.GetComponentInChildren<MirrorSurface>();
            Assert.Equal("Mirror", mirror.name);
            Assert.True(mirror.IsPreviewCopy);                             // not under a placed piece of furniture
            // The root is turned 90° about y, so the mesh's thin local z axis points along world
            // +x. That gives the normal Vector3.right, and the width and height come from the
            // other two axes.
            Assert.True(mirror.TryGetFrame(out MirrorSurface.Frame f));
            Assert.True(f.normal == Vector3.right);                          // out of the glass, the way the piece faces
            Assert.True(f.up == Vector3.up);
            Assert.Equal(0.6f, f.Width, 4);
            Assert.Equal(1.2f, f.Height, 4);
        }
    }
}
