using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using Xunit;

namespace RalteVio.Tests.Shared
{
    public class CatalogTests
    {
        [Fact]
        public void Appearance_PartialDtoFilledWithDefaults_IsValidAndLabelled()
        {
            var old = new AppearanceDto { Body = "body_base_02", Hair = "", TopColor = "cloth_color_sage_01", Accessories = null };
            AppearanceDto full = AppearanceCatalog.WithDefaults(old);

            Assert.True(AppearanceCatalog.IsValid(full));
            Assert.Equal("body_base_02", full.Body);
            Assert.Equal("hair_bob_01", full.Hair);             // "" counts as missing
            Assert.Equal(AppearanceCatalog.DefaultClothColor, full.BottomColor);
            Assert.Empty(full.Accessories);
            Assert.Equal("мальчик", AppearanceCatalog.Label(full.Body));
            Assert.Equal("шалфей", AppearanceCatalog.Label(full.TopColor));
            Assert.Equal("unknown_id", AppearanceCatalog.Label("unknown_id"));
            Assert.Equal("—", AppearanceCatalog.Label(null));
        }

        [Fact]
        public void Appearance_IsValid_Rules()
        {
            AppearanceDto Ok() => AppearanceCatalog.Default();
            Assert.True(AppearanceCatalog.IsValid(Ok()));
            Assert.False(AppearanceCatalog.IsValid(null));

            var noTop = Ok(); noTop.Top = null;                     // every field required
            var badEyes = Ok(); badEyes.Eyes = "eyes_laser_01";
            var nullColours = Ok(); nullColours.TopColor = nullColours.BottomColor = nullColours.ShoesColor = null;
            var badColour = Ok(); badColour.ShoesColor = "cloth_color_gold_01";
            var three = Ok(); three.Accessories = new List<string> { "accessory_glasses_01", "accessory_beanie_01", "accessory_scarf_01" };
            var four = Ok(); four.Accessories = new List<string>(AppearanceCatalog.Accessories);
            var twice = Ok(); twice.Accessories = new List<string> { "accessory_scarf_01", "accessory_scarf_01" };
            var unknown = Ok(); unknown.Accessories = new List<string> { "accessory_crown_01" };
            var nullList = Ok(); nullList.Accessories = null;

            Assert.False(AppearanceCatalog.IsValid(noTop));
            Assert.False(AppearanceCatalog.IsValid(badEyes));
            Assert.True(AppearanceCatalog.IsValid(nullColours));
            Assert.False(AppearanceCatalog.IsValid(badColour));
            Assert.True(AppearanceCatalog.IsValid(three));
            Assert.False(AppearanceCatalog.IsValid(four));
            Assert.False(AppearanceCatalog.IsValid(twice));
            Assert.False(AppearanceCatalog.IsValid(unknown));
            Assert.True(AppearanceCatalog.IsValid(nullList));
        }

        [Fact]
        public void Appearance_WardrobeChange_KeepsLockedFields()
        {
            var current = AppearanceCatalog.Default();
            current.Skin = "skin_dark_01"; current.Hair = "hair_bun_01";
            var requested = AppearanceCatalog.Default();
            requested.Skin = "skin_light_01"; requested.Hair = "hair_bald_01";
            requested.Top = "top_hoodie_01"; requested.ShoesColor = "cloth_color_navy_01";
            requested.Accessories.Add("accessory_scarf_01");

            AppearanceDto result = AppearanceCatalog.WardrobeChange(current, requested);

            Assert.Equal(("skin_dark_01", "hair_bun_01"), (result.Skin, result.Hair));
            Assert.Equal(("top_hoodie_01", "cloth_color_navy_01"), (result.Top, result.ShoesColor));
            Assert.Equal(new[] { "accessory_scarf_01" }, result.Accessories);
            Assert.NotSame(requested.Accessories, result.Accessories);
            Assert.True(AppearanceCatalog.SameLocked(current, result));
            Assert.False(AppearanceCatalog.SameLocked(current, requested));

            var partial = new AppearanceDto();                  // null fields compare as the defaults
            Assert.True(AppearanceCatalog.SameLocked(partial, AppearanceCatalog.Default()));
        }

        [Fact]
        public void Appearance_RandomAndCycle()
        {
            for (int seed = 0; seed < 200; seed++)
            {
                var rng = new System.Random(seed);
                AppearanceDto d = AppearanceCatalog.Random(n => rng.Next(n));
                Assert.True(AppearanceCatalog.IsValid(d));
                Assert.NotEqual("hair_bald_01", d.Hair);
                Assert.InRange(d.Accessories.Count, 0, 2);
            }
            // Always the last option: still not bald, and at most two accessories.
            AppearanceDto max = AppearanceCatalog.Random(n => n - 1);
            Assert.Equal("hair_low_ponytail_01", max.Hair);
            Assert.Single(max.Accessories);                    // the same pick twice is kept once

            string[] top = AppearanceCatalog.Top;
            Assert.Equal(top[2], AppearanceCatalog.Cycle(top, top[0], -1));
            Assert.Equal(top[0], AppearanceCatalog.Cycle(top, top[2], 1));
            Assert.Equal(top[1], AppearanceCatalog.Cycle(top, "not_there", 1));
            Assert.Equal(top[1], AppearanceCatalog.Cycle(top, top[1], -6));
        }

        [Fact]
        public void Emotes_LookupLabelsAndSlots()
        {
            EmoteCatalog.Entry dance = EmoteCatalog.Get(4);
            Assert.Equal((4, "AN_Dance_01", "Танец 1"), (dance.Id, dance.Clip, dance.Label));
            Assert.True(EmoteCatalog.IsDance(4) && EmoteCatalog.IsLoop(4));
            Assert.False(EmoteCatalog.IsDance(1) || EmoteCatalog.IsLoop(1));
            Assert.Equal("Привет!", EmoteCatalog.Label(1));    // Label is the bubble text
            Assert.Equal("Привет", EmoteCatalog.MenuLabel(1));
            Assert.Equal("AN_Clap", EmoteCatalog.Clip(3));
            Assert.Equal(3, EmoteCatalog.FindByClip("AN_Clap"));
            Assert.Equal(0, EmoteCatalog.FindByClip("an_clap"));

            Assert.Equal(new[] { 1, 2, 3, 4 }, Enumerable.Range(1, EmoteCatalog.QuickSlotCount).Select(EmoteCatalog.QuickSlot));
            Assert.Equal(0, EmoteCatalog.QuickSlot(0));
            Assert.Equal(0, EmoteCatalog.QuickSlot(5));
            Assert.Equal(Enumerable.Range(1, EmoteCatalog.Count), EmoteCatalog.WheelOrder.OrderBy(i => i));
        }

        [Theory]
        [InlineData(0)]
        [InlineData(-1)]
        [InlineData(10)]
        public void Emotes_InvalidId_GivesPlaceholder(int id)
        {
            Assert.False(EmoteCatalog.IsValid(id));
            EmoteCatalog.Entry e = EmoteCatalog.Get(id);
            Assert.Equal((0, null, "?"), (e.Id, e.Clip, e.Label));
            Assert.Equal("?", EmoteCatalog.Label(id));
            Assert.Null(EmoteCatalog.Clip(id));
            Assert.False(EmoteCatalog.IsLoop(id));
        }

        [Fact]
        public void Furniture_EveryIdHasANameAndARoom()
        {
            var tags = new[] { FurnitureCatalog.RoomLiving, FurnitureCatalog.RoomKitchen, FurnitureCatalog.RoomBedroom, FurnitureCatalog.RoomBathroom, FurnitureCatalog.RoomDecor };
            foreach (string id in FurnitureCatalog.Ids)
            {
                Assert.NotEqual(id, FurnitureCatalog.Name(id));
                Assert.Contains(FurnitureCatalog.Room(id), tags);
            }
            Assert.Equal("Диван", FurnitureCatalog.Name("sofa_01"));
            Assert.Equal(FurnitureCatalog.RoomBathroom, FurnitureCatalog.Room("bathtub_01"));
            Assert.Equal("Ванная", FurnitureCatalog.RoomName(FurnitureCatalog.Room("bathtub_01")));
            Assert.True(FurnitureCatalog.IsWardrobe("wardrobe_01"));
            Assert.False(FurnitureCatalog.IsWardrobe("dresser_01"));
            Assert.False(FurnitureCatalog.IsWardrobe(null));
        }

        [Theory]
        [InlineData("spaceship_01", "spaceship_01", FurnitureCatalog.RoomDecor, "spaceship_01")]
        [InlineData("Sofa_01", "Sofa_01", FurnitureCatalog.RoomDecor, "Sofa_01")]
        [InlineData(null, "—", FurnitureCatalog.RoomDecor, "—")]
        public void Furniture_UnknownIds_FallBack(string id, string name, string room, string roomName)
        {
            Assert.Equal(name, FurnitureCatalog.Name(id));
            Assert.Equal(room, FurnitureCatalog.Room(id));
            Assert.Equal(roomName, FurnitureCatalog.RoomName(id));
        }

        [Fact]
        public void DenyReasons_EveryCodeHasRussianText()
        {
            var codes = typeof(DenyReasons).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.IsLiteral && f.FieldType == typeof(string)).Select(f => (string)f.GetValue(null)).ToList();
            Assert.True(codes.Count > 40);
            foreach (string code in codes)
            {
                Assert.True(DenyReasons.IsKnown(code), code);
                Assert.NotEqual(code, DenyReasons.ToRussian(code));
            }
            Assert.Equal("Место занято.", DenyReasons.ToRussian(DenyReasons.SeatTaken));
            Assert.Equal("Этой картой не побить.", DenyReasons.ToRussian("cannot_beat"));
        }

        [Theory]
        [InlineData(null, "Соединение закрыто.", false)]
        [InlineData("", "Соединение закрыто.", false)]
        [InlineData("some_new_code", "some_new_code", false)]
        [InlineData("SEAT_TAKEN", "SEAT_TAKEN", false)]
        public void DenyReasons_EmptyAndUnknownCodes(string code, string text, bool known)
        {
            Assert.Equal(text, DenyReasons.ToRussian(code));
            Assert.Equal(known, DenyReasons.IsKnown(code));
        }
    }
}
