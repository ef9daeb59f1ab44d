using RalteVio.Shared.Apartment;
using Xunit;

namespace RalteVio.Tests.Shared
{
    public class ApartmentTemplateLoadTests
    {
        [Fact]
        public void LoadFromResources_ShippedDefaultTemplate_ValidatesClean()
        {
            ApartmentTemplate t = ApartmentTemplate.LoadFromResources(ApartmentTemplate.DefaultId, out string error);

            Assert.Null(error);
            Assert.NotNull(t);
            Assert.Equal("studio4_v1", t.Id);
            Assert.Equal(new[] { "living", "kitchen", "bedroom", "bathroom" }, t.Rooms.ConvertAll(r => r.Id));
            Assert.Empty(t.Validate());
            Assert.Equal(4, t.BuildFloor().Count);
        }

        [Theory]
        [InlineData("../studio4_v1")]
        [InlineData("sub/studio4_v1")]
        [InlineData("sub\\studio4_v1")]
        [InlineData("studio4_v1.json")]
        [InlineData("")]
        [InlineData(null)]
        public void LoadFromResources_RefusesIdsThatAreNotAPlainName(string id)
        {
            Assert.Null(ApartmentTemplate.LoadFromResources(id, out string error));
            Assert.Equal("bad template id '" + id + "'", error);
        }

        [Fact]
        public void LoadFromResources_MissingTemplate_SaysWhichFile()
        {
            Assert.Null(ApartmentTemplate.LoadFromResources("no_such_flat", out string error));
            Assert.Equal("no Resources/RalteVio/Apartment/templates/no_such_flat.json", error);
        }
    }
}
