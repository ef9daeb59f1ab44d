/*
 * Checks the pair and movement rules behind social actions: PairRequestBook holds one pending
 * invitation per player with cooldowns, an 8-second lifetime and initiator movement; PairActions
 * packs a kind and role into one number and names the matching clips; SocialRules decides jumps,
 * emotes and pair requests and where two partners stand; and SocialClipTable reads clip lengths
 * and pair distances from JSON. Each check returns null when allowed and a reason code otherwise,
 * and the tests fix which refusal wins when several apply.
 */
using RalteVio.Net;
using UnityEngine;
using Xunit;

namespace RalteVio.Tests.Net
{
    public class PairSocialTests
    {
        /// <summary>
        /// Builds an existing actor with no busy flags at a floor position, the baseline the checks
        /// accept.
        /// </summary>
        static SocialActorState Free(float x = 0f, float z = 0f) =>
            new SocialActorState { Exists = true, Position = new Vector3(x, 0f, z) };

        [Fact]
        public void RequestBook_TryAddRefusalOrder()
        {
            var book = new PairRequestBook();
            // Kind 4 is outside the known kinds and is refused before the self check.
            Assert.Equal("unknown_pair_action", book.TryAdd(1, 2, (PairKind)4, 0f, Vector3.zero));
            Assert.Equal("pair_self", book.TryAdd(1, 1, PairKind.Hug, 0f, Vector3.zero));
            Assert.Null(book.TryAdd(1, 2, PairKind.Hug, 0f, Vector3.zero));
            Assert.Equal("pair_pending", book.TryAdd(1, 3, PairKind.Hug, 0f, Vector3.zero));   // one outgoing each
            Assert.Equal("pair_busy", book.TryAdd(3, 2, PairKind.Hug, 0f, Vector3.zero));      // 2 already has an offer
            Assert.Equal("pair_busy", book.TryAdd(3, 1, PairKind.Hug, 0f, Vector3.zero));      // 1 is asking someone
            Assert.Equal("pair_pending", book.TryAdd(2, 3, PairKind.Hug, 0f, Vector3.zero));   // 2 must answer first
            // Cancel removes 1's offer but keeps the cooldown between 1 and 2.
            Assert.True(book.Cancel(1, out _));
            // The cooldown is per (from, to) and is checked before the busy checks.
            Assert.Equal("cooldown", book.TryAdd(1, 2, PairKind.HighFive, 2.9f, Vector3.zero));
            Assert.Null(book.TryAdd(1, 2, PairKind.HighFive, 3f, Vector3.zero));
        }

        [Fact]
        public void RequestBook_TakeExpireAndCleanup()
        {
            var book = new PairRequestBook();
            book.TryAdd(1, 2, PairKind.Hug, 0f, new Vector3(0f, 0f, 0f));
            book.TryAdd(3, 4, PairKind.Handshake, 5f, Vector3.zero);
            // TryTake needs the offer's own sender and target; 1 offered to 2, so asking for 1 to
            // 4 fails and leaves it pending.
            Assert.False(book.TryTake(1, 4, out _));                        // offer aimed elsewhere stays
            Assert.True(book.TryGetIncoming(2, out var incoming) && incoming.From == 1);
            Assert.True(PairRequestBook.IsExpired(incoming, 8f));           // exactly 8 s
            Assert.False(PairRequestBook.IsExpired(incoming, 7.99f));
            // Only horizontal movement counts: an offset of (0.3, 0.1) is about 0.32 m and stays,
            // while (0.3, 0.2), about 0.36 m, counts as moved.
            Assert.False(PairRequestBook.InitiatorMoved(incoming, new Vector3(0.3f, 5f, 0.1f)));   // height ignored
            Assert.True(PairRequestBook.InitiatorMoved(incoming, new Vector3(0.3f, 0f, 0.2f)));
            // At 9 s the offer from t=0 is past 8 s and is removed and returned, while the one
            // from t=5 is only 4 s old and stays.
            var expired = book.Expire(9f);
            Assert.Single(expired);
            Assert.Equal(1UL, expired[0].From);
            Assert.Equal(1, book.PendingCount);
            Assert.Single(book.RemoveInvolving(4));                         // the target side matches too
            Assert.Equal(0, book.PendingCount);
            book.TryAdd(1, 2, PairKind.Hug, 10f, Vector3.zero);
            Assert.True(book.TryTake(1, 2, out var taken) && taken.Kind == PairKind.Hug);
            book.Clear();
            // 10.5 s is within the cooldown of the offer made at 10 s, so the acceptance shows
            // Clear also forgets cooldowns.
            Assert.Null(book.TryAdd(1, 2, PairKind.Hug, 10.5f, Vector3.zero));  // Clear drops the cooldown
        }

        [Fact]
        public void PairActions_PackAndClips()
        {
            // The tens digit is the kind and the ones digit the role: 21 is HighFive with A and 32
            // is Handshake with B, while a None role packs to 0.
            Assert.Equal(21, PairActions.Pack(PairKind.HighFive, PairRole.A));
            Assert.Equal(0, PairActions.Pack(PairKind.Hug, PairRole.None));
            Assert.Equal(PairKind.Handshake, PairActions.UnpackKind(32));
            Assert.Equal(PairRole.B, PairActions.UnpackRole(32));
            // Unpacking needs both digits valid: 13 has role digit 3, so no kind comes back, and
            // 41 has kind 4, so no role comes back.
            Assert.Equal(PairKind.None, PairActions.UnpackKind(13));        // unknown role digit
            Assert.Equal(PairRole.None, PairActions.UnpackRole(41));        // unknown kind
            Assert.Equal("AN_Hug_B", PairActions.Clip(PairKind.Hug, PairRole.B));
            Assert.Null(PairActions.Clip(PairKind.Hug, PairRole.None));
            Assert.Equal("Оля предлагает дать пять", PairActions.InviteText("Оля", PairKind.HighFive));
            // An empty name is shown as "Игрок".
            Assert.Equal("Игрок предлагает обняться", PairActions.InviteText("", PairKind.Hug));
        }

        [Fact]
        public void Jump_RefusalOrder()
        {
            var s = Free();
            // 0.12 in the second argument is still inside the coyote time, and an infinite third
            // argument means no jump cooldown applies.
            Assert.Null(SocialRules.CanJump(s, 0.12f, float.PositiveInfinity));
            Assert.Equal("busy_now", SocialRules.CanJump(s, 0.13f, 10f));             // past the coyote time
            // 0.59 s is still within the jump cooldown.
            Assert.Equal("cooldown", SocialRules.CanJump(s, 0f, 0.59f));
            // Getting up or being in a pair gives already_seated, even with both times at zero.
            Assert.Equal("already_seated", SocialRules.CanJump(new SocialActorState { GettingUp = true, InPair = true }, 0f, 0f));
            Assert.Equal("busy_now", SocialRules.CanJump(new SocialActorState { UiBusy = true }, 0f, 10f));
            // The launch speed is sqrt(-2·g·height): sqrt(2 × 9.81 × 0.7) ≈ 3.706; a negative
            // height gives 0.
            Assert.Equal(3.706f, SocialRules.JumpVelocity(-9.81f, 0.7f), 3);
            Assert.Equal(0f, SocialRules.JumpVelocity(-9.81f, -1f));
        }

        [Fact]
        public void Emote_OnlyDancesAreGated()
        {
            var seated = new SocialActorState { Exists = true, Seated = true };
            // Emote 0 is unknown; 1 is allowed while seated, while the dances 4 and 8 are refused
            // when seated or airborne.
            Assert.Equal("unknown_emote", SocialRules.CanEmote(0, Free()));
            Assert.Null(SocialRules.CanEmote(1, seated));                   // a wave while seated
            Assert.Equal("busy_now", SocialRules.CanEmote(4, seated));      // a dance while seated
            Assert.Equal("busy_now", SocialRules.CanEmote(8, new SocialActorState { Airborne = true }));
            Assert.Null(SocialRules.CanEmote(9, Free()));
        }

        [Fact]
        public void PairChecks_OrderAndDistance()
        {
            // The unknown action 0 is refused before the missing target is noticed.
            Assert.Equal("unknown_pair_action", SocialRules.CheckPairRequest(Free(), default, 0));
            Assert.Equal("no_such_player", SocialRules.CheckPairRequest(Free(), default, 1));
            // A busy initiator is refused before the target's state is looked at.
            Assert.Equal("busy_now", SocialRules.CheckPairRequest(new SocialActorState { Exists = true, UiBusy = true }, Free(1), 1));
            Assert.Equal("pair_busy", SocialRules.CheckPairRequest(Free(), new SocialActorState { Exists = true, InPair = true }, 1));
            // Requests reach up to 2.35 m: 2.35 passes and 2.36 is too far.
            Assert.Null(SocialRules.CheckPairRequest(Free(), Free(2.35f), 1));
            Assert.Equal("too_far", SocialRules.CheckPairRequest(Free(), Free(2.36f), 1));
            // Starting a pair needs the partner still present, on the ground and within range; 2.4
            // m is too far.
            Assert.Equal("pair_partner_left", SocialRules.CheckPairStart(Free(), default));
            Assert.Equal("pair_busy", SocialRules.CheckPairStart(Free(), new SocialActorState { Exists = true, Airborne = true }));
            Assert.Equal("too_far", SocialRules.CheckPairStart(Free(), Free(0f, 2.4f)));
        }

        [Fact]
        public void PairPlacement_FacesEachOtherOnTheAxis()
        {
            SocialRules.ComputePairPlacement(new Vector3(0f, 0.1f, 0f), new Vector3(2f, 0.3f, 0f), Vector3.forward, 0.55f,
                out var posA, out var rotA, out var posB, out var rotB);
            // Each partner stands half the 0.55 spacing from the midpoint on the A-to-B axis: 1 -
            // 0.275 = 0.725 and 1 + 0.275 = 1.275.
            Assert.Equal(0.725f, posA.x, 4);
            Assert.Equal(1.275f, posB.x, 4);
            Assert.Equal(0.1f, posA.y, 4);                                  // heights kept
            Assert.Equal(0.3f, posB.y, 4);
            Assert.Equal(1f, (rotA * Vector3.forward).x, 4);
            Assert.Equal(-1f, (rotB * Vector3.forward).x, 4);
            // On one spot the initiator's forward is the axis; spacing never drops below 0.05.
            SocialRules.ComputePairPlacement(Vector3.zero, new Vector3(0.01f, 0f, 0f), Vector3.right, 0f,
                out posA, out _, out posB, out _);
            // A spacing of 0 is raised to the 0.05 minimum, set along the initiator's forward
            // because the two are 0.01 m apart.
            Assert.Equal(0.05f, posB.x - posA.x, 4);
        }

        /// <summary>
        /// The match ignores case and needs "bed" as its own piece of the id, not the start or end
        /// of a longer word.
        /// </summary>
        [Theory]
        [InlineData("bed_single", true)]
        [InlineData("BED3", true)]
        [InlineData("my_bed", true)]
        [InlineData("bedroom_lamp", false)]
        [InlineData("flowerbed", false)]
        [InlineData(null, false)]
        public void BedCatalogIds(string id, bool bed) => Assert.Equal(bed, SocialRules.IsBedCatalogId(id));

        [Fact]
        public void ClipTable_ParseOverridesDefaults()
        {
            // The object form holds a "clips" array; 120.4 frames becomes 120, a non-number frames
            // value keeps the default, and an entry without "clip" adds nothing.
            var t = SocialClipTable.Parse("{\"clips\":[{\"clip\":\"AN_Hug_A\",\"frames\":120.4,\"pair_distance\":0.6},"
                + "{\"clip\":\"AN_Wave\",\"frames\":\"x\",\"loop\":true},{\"clip\":\"AN_New_B\"},{\"frames\":9}]}");
            Assert.Equal(120, t["AN_Hug_A"].Frames);
            Assert.Equal(0.6f, t["AN_Hug_A"].PairDistance, 4);
            Assert.Equal(60, t["AN_Wave"].Frames);                          // wrong type keeps the default
            Assert.True(t["AN_Wave"].Loop);
            // A new clip whose name ends in "_B" is filed under the pair category.
            Assert.Equal("pair", t["AN_New_B"].Category);
            // 60 frames give 2 seconds, so durations are frames over 30.
            Assert.Equal(2f, t["AN_Wave"].Seconds, 4);
            Assert.Equal(60, SocialClipTable.Parse("not json")["AN_Wave"].Frames);
            Assert.Equal(0, SocialClipTable.Parse("[{\"clip\":\"AN_Wave\",\"frames\":0}]")["AN_Wave"].Frames); // bare array
        }
    }

    /// <summary>
    /// Reset replaces the table that every caller shares, so this class joins the Engine
    /// collection, which xUnit never runs in parallel with its other members.
    /// </summary>
    [Collection("Engine")]   // the clip table is shared with the avatar's server code
    public class ClipTableDurationTests
    {
        [Fact]
        public void PairTimesAndDistances()
        {
            SocialClipTable.Reset("[{\"clip\":\"AN_Hug_B\",\"frames\":150},{\"clip\":\"AN_HighFive_A\",\"pair_distance\":0.04},"
                + "{\"clip\":\"AN_HighFive_B\",\"pair_distance\":0.9},{\"clip\":\"AN_Bed_GetUp\",\"frames\":0}]");
            // The finally block restores the default table with Reset(null) even when an assertion
            // fails, so later tests see the defaults.
            try
            {
                // Hug_B's 150 frames make 5 s, longer than the default A clip, and the longer clip
                // sets the pair's duration.
                Assert.Equal(5f, SocialClipTable.PairSeconds(PairKind.Hug), 4);          // the longer role clip
                Assert.Equal(0.9f, SocialClipTable.PairDistance(PairKind.HighFive), 4);  // A's 0.04 counts as unset
                // Handshake has no override here, so its 0.75 m default is used.
                Assert.Equal(0.75f, SocialClipTable.PairDistance(PairKind.Handshake), 4);
                // A clip with zero frames falls back to the given seconds, just as a missing clip
                // does.
                Assert.Equal(1.8f, SocialClipTable.Seconds("AN_Bed_GetUp", 1.8f));        // zero frames: fallback
                Assert.Equal(1.5f, SocialClipTable.Seconds("AN_Missing", 1.5f));
            }
            finally { SocialClipTable.Reset(null); }
        }
    }
}
