/*
 * Defines the fixed option lists for each avatar appearance slot and the operations built on them.
 * These operations fill gaps with defaults, check a DTO against the lists, step through options,
 * and build random or wardrobe-changed looks. Default takes the first entry of each list, and
 * WithDefaults lays a possibly partial DTO over that result. SameLocked and WardrobeChange both
 * pass their inputs through WithDefaults before they compare or copy fields. IsValid is the only
 * method that checks membership in the lists. The label and colour dictionaries are lookups keyed
 * by the same ids.
 */
using System;
using System.Collections.Generic;
using RalteVio.Shared.Protocol;

namespace RalteVio.Shared
{
    /// <summary>
    /// Стабильные id внешнего вида.
    /// Порядок массивов — порядок в интерфейсе.
    /// </summary>
    public static class AppearanceCatalog
    {
        /// <summary>
        /// Default picks index 0 of each slot array, so reordering an array changes the default
        /// look as well as the order shown in the UI.
        /// </summary>
        public static readonly string[] Body = { "body_base_01", "body_base_02" };
        public static readonly string[] Skin = { "skin_light_01", "skin_medium_01", "skin_tan_01", "skin_dark_01" };
        public static readonly string[] Head = { "head_round_01", "head_oval_01", "head_square_01" };
        public static readonly string[] Face = { "face_smile_01", "face_calm_01", "face_freckles_01" };
        public static readonly string[] Eyes = { "eyes_round_01", "eyes_almond_01", "eyes_sleepy_01" };
        /// <summary>
        /// Random draws hair with rnd(Hair.Length - 1), so it never picks the last entry in this
        /// array; a style appended at the end inherits that exclusion.
        /// </summary>
        public static readonly string[] Hair = { "hair_bob_01", "hair_short_01", "hair_long_01", "hair_bun_01", "hair_twisted_buns_01", "hair_low_pigtails_01", "hair_low_ponytail_01", "hair_bald_01" };
        public static readonly string[] HairColor = { "hair_color_brown_01", "hair_color_black_01", "hair_color_blonde_01", "hair_color_red_01", "hair_color_pink_01" };
        public static readonly string[] Top = { "top_sweater_01", "top_tshirt_01", "top_hoodie_01" };
        public static readonly string[] Bottom = { "bottom_jeans_01", "bottom_shorts_01", "bottom_skirt_01" };
        public static readonly string[] Shoes = { "shoes_sneakers_01", "shoes_slippers_01", "shoes_boots_01" };
        public static readonly string[] Accessories = { "accessory_glasses_01", "accessory_beanie_01", "accessory_scarf_01", "accessory_earrings_01" };
        /// <summary>
        /// IsValid rejects lists longer than this. Random asks rnd for a count below it, so a
        /// random look carries at most two accessories.
        /// </summary>
        public const int MaxAccessories = 3;
        /// <summary>
        /// The default colour id sits at index 0, so Default and a Cycle from an unknown value both
        /// start from it. It is a const, which is why it can be used here before its declaration.
        /// </summary>
        public static readonly string[] ClothColor = { DefaultClothColor, "cloth_color_cream_01", "cloth_color_peach_01", "cloth_color_rose_01", "cloth_color_berry_01", "cloth_color_mustard_01", "cloth_color_sage_01", "cloth_color_forest_01", "cloth_color_sky_01", "cloth_color_navy_01", "cloth_color_lavender_01", "cloth_color_charcoal_01" };
        public const string DefaultClothColor = "cloth_color_default_01";

        /// <summary>
        /// Display names keyed by id; an id missing here is shown raw by Label. The initializer
        /// calls Add, so a duplicated key throws when the class is first used.
        /// </summary>
        private static readonly Dictionary<string, string> labels = new Dictionary<string, string>
        {
            {"body_base_01","девочка"},{"body_base_02","мальчик"},
            {"skin_light_01","светлая"},{"skin_medium_01","медовая"},{"skin_tan_01","смуглая"},{"skin_dark_01","тёмная"},
            {"hair_bob_01","каре"},{"hair_short_01","короткая"},{"hair_long_01","длинные"},{"hair_bun_01","пучок"},
            {"hair_twisted_buns_01","два пучка"},{"hair_low_pigtails_01","низкие хвостики"},{"hair_low_ponytail_01","низкий хвост"},{"hair_bald_01","без волос"},
            {"hair_color_brown_01","каштановый"},{"hair_color_black_01","чёрный"},
            {"hair_color_blonde_01","светлый"},{"hair_color_red_01","рыжий"},{"hair_color_pink_01","розовый"},
            {"top_tshirt_01","футболка"},{"top_hoodie_01","худи"},{"top_sweater_01","свитер"},
            {"bottom_jeans_01","джинсы"},{"bottom_shorts_01","шорты"},{"bottom_skirt_01","юбка"},
            {"shoes_sneakers_01","кеды"},{"shoes_slippers_01","тапочки"},{"shoes_boots_01","ботинки"},
            {"accessory_glasses_01","очки"},{"accessory_beanie_01","шапка"},{"accessory_scarf_01","шарф"},{"accessory_earrings_01","серьги"},
            {"head_round_01","круглое"},{"head_oval_01","овальное"},{"head_square_01","широкое"},
            {"face_smile_01","улыбчивое"},{"face_calm_01","спокойное"},{"face_freckles_01","озорное"},
            {"eyes_round_01","открытые"},{"eyes_almond_01","с прищуром"},{"eyes_sleepy_01","сонные"},
            {DefaultClothColor,"как есть"},
            {"cloth_color_cream_01","молочный"},{"cloth_color_peach_01","персиковый"},{"cloth_color_rose_01","розовый"},{"cloth_color_berry_01","ягодный"},
            {"cloth_color_mustard_01","горчичный"},{"cloth_color_sage_01","шалфей"},{"cloth_color_forest_01","хвойный"},{"cloth_color_sky_01","небесный"},
            {"cloth_color_navy_01","тёмно-синий"},{"cloth_color_lavender_01","лавандовый"},{"cloth_color_charcoal_01","графит"}
        };

        /// <summary>Цвета тканей для UI и fallback-рендера (RGB 0..1).</summary>
        public static readonly Dictionary<string, float[]> ClothColors = new Dictionary<string, float[]>
        {
            {"cloth_color_cream_01",new float[]{0.95f,0.90f,0.80f}},
            {"cloth_color_peach_01",new float[]{0.98f,0.70f,0.56f}},
            {"cloth_color_rose_01",new float[]{0.93f,0.58f,0.67f}},
            {"cloth_color_berry_01",new float[]{0.64f,0.24f,0.37f}},
            {"cloth_color_mustard_01",new float[]{0.86f,0.67f,0.27f}},
            {"cloth_color_sage_01",new float[]{0.60f,0.72f,0.56f}},
            {"cloth_color_forest_01",new float[]{0.25f,0.42f,0.32f}},
            {"cloth_color_sky_01",new float[]{0.57f,0.74f,0.90f}},
            {"cloth_color_navy_01",new float[]{0.19f,0.25f,0.43f}},
            {"cloth_color_lavender_01",new float[]{0.70f,0.62f,0.86f}},
            {"cloth_color_charcoal_01",new float[]{0.26f,0.25f,0.27f}}
        };

        /// <summary>Поля, которые не меняются при переодевании: физическая структура тела и цвет волос.</summary>
        public static readonly string[] LockedFields = { "body", "skin", "head", "face", "eyes", "hair", "hair_color" };

        /// <summary>Цвета волос для UI и fallback-спрайта.</summary>
        public static readonly Dictionary<string, float[]> HairColors = new Dictionary<string, float[]>
        {
            {"hair_color_brown_01",new float[]{0.42f,0.27f,0.17f}},
            {"hair_color_black_01",new float[]{0.13f,0.11f,0.11f}},
            {"hair_color_blonde_01",new float[]{0.93f,0.80f,0.52f}},
            {"hair_color_red_01",new float[]{0.80f,0.36f,0.18f}},
            {"hair_color_pink_01",new float[]{0.95f,0.62f,0.74f}}
        };

        /// <summary>
        /// Returns the label if there is one, otherwise the id itself, and a dash when the id is
        /// null, so the result is never null.
        /// </summary>
        public static string Label(string id) { return id != null && labels.TryGetValue(id, out var l) ? l : (id ?? "—"); }
        public static AppearanceDto Default()
        {
            // Each call builds a new DTO with its own empty accessory list, so callers can change
            // the result freely.
            return new AppearanceDto { Body = Body[0], Skin = Skin[0], Head = Head[0], Face = Face[0], Eyes = Eyes[0],
                Hair = Hair[0], HairColor = HairColor[0], Top = Top[0], Bottom = Bottom[0], Shoes = Shoes[0],
                Accessories = new List<string>(), TopColor = DefaultClothColor, BottomColor = DefaultClothColor, ShoesColor = DefaultClothColor };
        }

        /// <summary>Неполный DTO старого клиента → существующие значения или дефолты. Цвет «как есть» — тоже дефолт.</summary>
        public static AppearanceDto WithDefaults(AppearanceDto dto)
        {
            // Per-field fallbacks come from Default. Or treats both null and empty strings as
            // missing, so an empty Top becomes top_sweater_01.
            var d = Default();
            // A null input yields the full default look.
            if (dto == null) return d;
            // Returns a new object and copies the accessory list, so the input DTO is not modified
            // and later edits to the result do not reach it.
            return new AppearanceDto
            {
                Body = Or(dto.Body, d.Body), Skin = Or(dto.Skin, d.Skin), Head = Or(dto.Head, d.Head), Face = Or(dto.Face, d.Face),
                Eyes = Or(dto.Eyes, d.Eyes), Hair = Or(dto.Hair, d.Hair), HairColor = Or(dto.HairColor, d.HairColor),
                Top = Or(dto.Top, d.Top), Bottom = Or(dto.Bottom, d.Bottom), Shoes = Or(dto.Shoes, d.Shoes),
                Accessories = dto.Accessories != null ? new List<string>(dto.Accessories) : new List<string>(),
                TopColor = Or(dto.TopColor, d.TopColor), BottomColor = Or(dto.BottomColor, d.BottomColor), ShoesColor = Or(dto.ShoesColor, d.ShoesColor)
            };
        }

        public static bool IsValid(AppearanceDto dto)
        {
            // A null DTO fails.
            if (dto == null) return false;
            // Every base and clothing slot must be non-null and present in its array. Unlike
            // WithDefaults, a missing value here fails instead of defaulting.
            if (!In(Body, dto.Body) || !In(Skin, dto.Skin) || !In(Head, dto.Head) || !In(Face, dto.Face) || !In(Eyes, dto.Eyes) || !In(Hair, dto.Hair) || !In(HairColor, dto.HairColor) || !In(Top, dto.Top) || !In(Bottom, dto.Bottom) || !In(Shoes, dto.Shoes)) return false;
            // A null colour passes as unset, but an empty string is non-null and absent from
            // ClothColor, so it fails.
            if (dto.TopColor != null && !In(ClothColor, dto.TopColor)) return false;
            if (dto.BottomColor != null && !In(ClothColor, dto.BottomColor)) return false;
            if (dto.ShoesColor != null && !In(ClothColor, dto.ShoesColor)) return false;
            // Null accessories count as none.
            var acc = dto.Accessories ?? new List<string>();
            if (acc.Count > MaxAccessories) return false;
            var seen = new HashSet<string>();
            // Rejects unknown ids and repeats; with the scarf listed twice, the second seen.Add
            // returns false.
            foreach (var a in acc) if (!In(Accessories, a) || !seen.Add(a)) return false;
            return true;
        }

        /// <summary>Следующий/предыдущий вариант (кольцо). current не из набора → шаг от первого.</summary>
        public static string Cycle(string[] options, string current, int step)
        {
            // Gives -1 when current is absent, including when it is null.
            int i = Array.IndexOf(options, current);
            // An unknown current is treated as index 0, so a step of +1 from it lands on the
            // second option, not the first.
            if (i < 0) i = 0;
            int n = options.Length;
            // The double modulo keeps negative steps in range: with 3 options, index 0 and step -1
            // give ((0-1)%3+3)%3 = 2, the last entry. An empty array makes n zero, and the modulo
            // throws DivideByZeroException.
            return options[((i + step) % n + n) % n];
        }

        /// <summary>Сравнение закрытых полей с подстановкой дефолтов.</summary>
        public static bool SameLocked(AppearanceDto a, AppearanceDto b)
        {
            // Both sides are defaulted first, so a null Body compares equal to an explicit
            // body_base_01.
            var x = WithDefaults(a); var y = WithDefaults(b);
            // Compares only the seven base fields that LockedFields names; clothing, colours and
            // accessories may differ.
            return x.Body == y.Body && x.Skin == y.Skin && x.Head == y.Head && x.Face == y.Face && x.Eyes == y.Eyes && x.Hair == y.Hair && x.HairColor == y.HairColor;
        }

        /// <summary>Применяет только поля гардероба; видимый внешний вид остаётся как был.</summary>
        public static AppearanceDto WardrobeChange(AppearanceDto current, AppearanceDto requested)
        {
            // Base fields come from current and wardrobe fields from requested, each defaulted. A
            // request that omits Shoes therefore resets shoes to the default instead of keeping
            // the current pair.
            var dto = WithDefaults(current); var change = WithDefaults(requested);
            dto.Top = change.Top; dto.Bottom = change.Bottom; dto.Shoes = change.Shoes;
            // Copies the list again so dto and change do not share one accessory list.
            dto.Accessories = new List<string>(change.Accessories);
            dto.TopColor = change.TopColor; dto.BottomColor = change.BottomColor; dto.ShoesColor = change.ShoesColor;
            // No membership check happens here; IsValid is a separate call.
            return dto;
        }

        /// <summary>Случайный внешний вид; <paramref name="rnd"/>(n) возвращает число 0..n-1.</summary>
        public static AppearanceDto Random(Func<int, int> rnd)
        {
            // rnd must return 0..n-1 for each length passed, or the array indexing throws.
            var d = new AppearanceDto();
            d.Body = Body[rnd(Body.Length)]; d.Skin = Skin[rnd(Skin.Length)]; d.Head = Head[rnd(Head.Length)];
            // Hair uses Hair.Length - 1 as the bound, so indices run from 0 to the second-to-last
            // entry.
            d.Face = Face[rnd(Face.Length)]; d.Eyes = Eyes[rnd(Eyes.Length)]; d.Hair = Hair[rnd(Hair.Length - 1)]; d.HairColor = HairColor[rnd(HairColor.Length)];
            d.Top = Top[rnd(Top.Length)]; d.Bottom = Bottom[rnd(Bottom.Length)]; d.Shoes = Shoes[rnd(Shoes.Length)];
            // Unlike hair, colour draws cover the whole array, including the default id at index
            // 0.
            d.TopColor = ClothColor[rnd(ClothColor.Length)]; d.BottomColor = ClothColor[rnd(ClothColor.Length)]; d.ShoesColor = ClothColor[rnd(ClothColor.Length)];
            d.Accessories = new List<string>();
            // n lies in 0..MaxAccessories-1. A repeated draw is skipped, not redrawn, so the final
            // count can be below n.
            int n = rnd(MaxAccessories);
            for (int i = 0; i < n; i++) { var a = Accessories[rnd(Accessories.Length)]; if (!d.Accessories.Contains(a)) d.Accessories.Add(a); }
            return d;
        }

        /// <summary>
        /// Null is never a member, even though Array.IndexOf itself could search for null.
        /// </summary>
        private static bool In(string[] options, string id) { return id != null && Array.IndexOf(options, id) >= 0; }
        /// <summary>
        /// An empty string counts as missing, the same as null.
        /// </summary>
        private static string Or(string value, string fallback) { return string.IsNullOrEmpty(value) ? fallback : value; }
    }
}
