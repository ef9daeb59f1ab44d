/*
 * Checks that AppearanceState compares every field by value, that FromDto and ToDto turn an
 * AppearanceDto into a state and back while dropping accessory ids that cannot survive the trip,
 * and that FixedStrings cuts text by UTF-8 byte count rather than by character count.
 */
using System.Collections.Generic;
using RalteVio.Net;
using RalteVio.Shared.Protocol;
using Xunit;

namespace RalteVio.Tests.Net
{
    public class AppearanceStateTests
    {
        [Fact]
        public void Equality_CoversEveryField()
        {
            // Both states come from the same DTO, so they start equal in every field, including
            // the joined accessory list.
            var dto = new AppearanceDto { Body = "body_base_01", ShoesColor = "cloth_color_sage_01", Accessories = new List<string> { "a", "b" } };
            AppearanceState a = AppearanceState.FromDto(dto), b = AppearanceState.FromDto(dto);
            Assert.True(a == b);
            Assert.True(a.Equals((object)b));                        // Equals(object) goes to the typed Equals
            Assert.Equal(a.GetHashCode(), b.GetHashCode());
            b.ShoesColor = FixedStrings.To64("cloth_color_rose_01");  // the last field still counts
            Assert.True(a != b);
            // The assertion below only holds if assigning b = a gives b its own copy, so changing
            // b leaves a as it was.
            b = a;
            b.Accessories = FixedStrings.To128("a");
            Assert.False(a.Equals(b));
            Assert.False(a.Equals("not a state"));
        }

        [Fact]
        public void Dto_RoundTripDropsUnsafeAccessories()
        {
            var dto = new AppearanceDto { Hair = "hair_bob_01", Top = "", Accessories = new List<string> { " hat ", "x,y", null, "", "   ", "scarf" } };
            AppearanceState s = AppearanceState.FromDto(dto);
            // null and "" add nothing, while "   " is trimmed to an empty middle piece that is
            // kept between the commas.
            Assert.Equal("hat,,scarf", s.Accessories.ToString());    // comma ids dropped, spaces trimmed to an empty piece
            AppearanceDto back = s.ToDto();
            // ToDto splits on commas and skips empty pieces, so the blank middle piece from "   "
            // is gone here.
            Assert.Equal(new[] { "hat", "scarf" }, back.Accessories);
            Assert.Equal("hair_bob_01", back.Hair);
            Assert.Null(back.Top);                                    // "" never round-trips
            Assert.Null(back.Body);
            // A null DTO still yields a state whose ToDto gives an empty accessory list, not a
            // null one.
            Assert.Empty(AppearanceState.FromDto(null).ToDto().Accessories);
        }

        [Fact]
        public void FixedStrings_CutByUtf8Bytes()
        {
            // 40 'я' take 80 bytes, and 31 of them would take 62, so the Max64 limit lies below 62
            // bytes and 30 characters (60 bytes) are kept.
            Assert.Equal(30, FixedStrings.Truncate(new string('я', 40), FixedStrings.Max64).Length);   // 2 bytes each
            string emoji = new string('a', 59) + "\U0001F600";                                       // 59 + 4 bytes
            Assert.Equal(new string('a', 59), FixedStrings.Truncate(emoji, FixedStrings.Max64));      // the pair goes whole
            Assert.Equal(string.Empty, FixedStrings.Truncate(null, 10));
            Assert.True(FixedStrings.To64(null).IsEmpty);
            // 300 one-byte characters are cut to 125 bytes, the most that To128 keeps.
            Assert.Equal(125, System.Text.Encoding.UTF8.GetByteCount(FixedStrings.To128(new string('b', 300)).ToString()));
        }
    }
}
