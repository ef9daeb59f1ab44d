/*
 * Describes the avatar module manifest: meshes, each bound to a catalogue id and slot with texture
 * paths and flags, plus shared settings for hair tint, skin textures keyed by name, base entries
 * and face entries. Every collection and default is set in an initialiser, so missing JSON keys
 * leave empty collections, HairTint true and Smoothness 0.2.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RalteVio.Shared.Protocol
{
    // Манифест модулей аватара Tripo.
    public sealed class TripoModulesDto
    {
        [JsonProperty("modules")]       public List<TripoModuleDto> Modules = new List<TripoModuleDto>();
        [JsonProperty("hair_tint")]     public bool HairTint = true;
        [JsonProperty("skin_textures")] public Dictionary<string, List<string>> SkinTextures
                                        = new Dictionary<string, List<string>>();
        [JsonProperty("base")]          public Dictionary<string, string> Base = new Dictionary<string, string>();
        [JsonProperty("face")]          public List<string> Face = new List<string>();
    }

    public sealed class TripoModuleDto
    {
        [JsonProperty("mesh")]       public string Mesh;
        [JsonProperty("catalog_id")] public string CatalogId;
        [JsonProperty("slot")]       public string Slot;         // head/hair/face/top/bottom/shoes/accessory
        [JsonProperty("albedo")]     public string Albedo;
        [JsonProperty("normal")]     public string Normal;
        /// <summary>
        /// FitM and HidesHair are plain booleans that default to false when absent.
        /// </summary>
        [JsonProperty("fit_m")]      public bool FitM;
        [JsonProperty("hides_hair")] public bool HidesHair;
        [JsonProperty("hides")]      public List<string> Hides = new List<string>();  // слоты, прячущиеся под модулем
        [JsonProperty("smoothness")] public float Smoothness = 0.2f;
    }
}
