/*
 * Maps a fixed set of furniture catalog ids to Russian display names and room tags, and room tags
 * to Russian room names. Ids, names and rooms are three separate tables keyed by the same strings,
 * so adding a piece means adding it to each by hand. None of the lookups throw: an id missing from
 * names shows as itself, an id missing from rooms lands in decor, and a null id gives a dash for
 * its name and decor for its room.
 */
using System;
using System.Collections.Generic;

namespace RalteVio.Shared
{
    /// <summary>
    /// The closed set of furniture catalog ids, with their Russian display names
    /// and the room each belongs to.
    /// </summary>
    public static class FurnitureCatalog
    {
        /// <summary>Room tags.</summary>
        public const string RoomLiving = "living";
        /// <summary>
        /// Each room tag is a value in the rooms table and a key in roomNames, so a new tag needs
        /// an entry in both or RoomName will show the raw tag.
        /// </summary>
        public const string RoomKitchen = "kitchen";
        public const string RoomBedroom = "bedroom";
        public const string RoomBathroom = "bathroom";
        public const string RoomDecor = "decor";
        /// <summary>
        /// IsWardrobe, Name and Room never read this list; they use their own tables, so an id
        /// listed here but left out of names or rooms still works, showing as its raw id and as
        /// decor.
        /// </summary>
        public static readonly string[] Ids =
        {
            "sofa_01", "armchair_01", "coffee_table_01", "chair_01",
            "lamp_floor_01", "plant_01", "rug_01", "bookshelf_01",
            "tv_stand_01", "side_table_01", "dining_table_01",
            "bed_01", "kitchen_counter_01", "fridge_01",
            "kitchen_shelf_01",
            "stove_01", "sink_cabinet_01", "stool_01", "chair_02", "wall_cabinet_01",
            "wardrobe_01", "nightstand_01", "dresser_01", "lamp_floor_02", "bed_02",
            "bathtub_01", "toilet_01", "bath_sink_01", "laundry_basket_01",
            "towel_rack_01",
            "rug_02", "rug_03", "plant_02", "plant_03", "wall_art_01", "lamp_table_01",
            "bookshelf_02", "mirror_floor_01", "mirror_wall_01"
        };
        /// <summary>
        /// Holds the same 39 ids as Ids. The collection initializer calls Dictionary.Add, which
        /// throws on a duplicate key, so a repeated id here makes the class fail its static
        /// initialisation.
        /// </summary>
        private static readonly Dictionary<string, string> names = new Dictionary<string, string> { { "sofa_01", "Диван" }, { "armchair_01", "Кресло" }, { "coffee_table_01", "Журнальный столик" }, { "chair_01", "Стул" }, { "lamp_floor_01", "Торшер" }, { "plant_01", "Растение" }, { "rug_01", "Ковёр" }, { "bookshelf_01", "Книжный шкаф" }, { "tv_stand_01", "Тумба с ТВ" }, { "side_table_01", "Столик" }, { "dining_table_01", "Обеденный стол" }, { "bed_01", "Кровать" }, { "kitchen_counter_01", "Кухонная тумба" }, { "fridge_01", "Холодильник" }, { "kitchen_shelf_01", "Кухонная полка" }, { "stove_01", "Плита с духовкой" }, { "sink_cabinet_01", "Мойка-тумба" }, { "stool_01", "Табурет" }, { "chair_02", "Кухонный стул" }, { "wall_cabinet_01", "Навесной шкаф" }, { "wardrobe_01", "Шкаф для одежды" }, { "nightstand_01", "Прикроватная тумбочка" }, { "dresser_01", "Комод" }, { "lamp_floor_02", "Торшер-тренога" }, { "bed_02", "Двуспальная кровать" }, { "bathtub_01", "Ванна" }, { "toilet_01", "Унитаз" }, { "bath_sink_01", "Раковина с зеркалом" }, { "laundry_basket_01", "Корзина для белья" }, { "towel_rack_01", "Вешалка с полотенцами" }, { "rug_02", "Круглый ковёр" }, { "rug_03", "Ковёр-килим" }, { "plant_02", "Большое растение" }, { "plant_03", "Растение на подставке" }, { "wall_art_01", "Картина в раме" }, { "lamp_table_01", "Настольная лампа" }, { "bookshelf_02", "Книжный стеллаж" }, { "mirror_floor_01", "Напольное зеркало" }, { "mirror_wall_01", "Настенное зеркало" } };

        /// <summary>Catalog ids that are wardrobes.</summary>
        public static readonly string[] Wardrobes = { "wardrobe_01" };

        /// <summary>
        /// Ordinal, case-sensitive match against Wardrobes, so "Wardrobe_01" is false, and null is
        /// false before any search.
        /// </summary>
        public static bool IsWardrobe(string catalogId)
        {
            return catalogId != null && Array.IndexOf(Wardrobes, catalogId) >= 0;
        }

        public static string Name(string catalogId)
        {
            string russian;
            // The null check comes first because Dictionary.TryGetValue throws on a null key. An
            // unknown id such as "shelf_99" comes back unchanged, and only null becomes the em
            // dash.
            return catalogId != null && names.TryGetValue(catalogId, out russian) ? russian : (catalogId ?? "—");
        }

        /// <summary>Room tag per catalog id. Unknown ids land in the decor bucket.</summary>
        private static readonly Dictionary<string, string> rooms =
            new Dictionary<string, string>
        {
            { "sofa_01", RoomLiving }, { "armchair_01", RoomLiving },
            { "coffee_table_01", RoomLiving }, { "tv_stand_01", RoomLiving },
            { "side_table_01", RoomLiving }, { "lamp_floor_01", RoomLiving },
            { "bookshelf_01", RoomLiving },
            { "plant_01", RoomDecor }, { "rug_01", RoomDecor },
            { "chair_01", RoomKitchen }, { "dining_table_01", RoomKitchen },
            { "kitchen_counter_01", RoomKitchen }, { "fridge_01", RoomKitchen },
            { "kitchen_shelf_01", RoomKitchen },
            { "bed_01", RoomBedroom },
            { "stove_01", RoomKitchen }, { "sink_cabinet_01", RoomKitchen },
            { "stool_01", RoomKitchen }, { "chair_02", RoomKitchen },
            { "wall_cabinet_01", RoomKitchen },
            { "wardrobe_01", RoomBedroom }, { "nightstand_01", RoomBedroom },
            { "dresser_01", RoomBedroom }, { "lamp_floor_02", RoomBedroom },
            { "bed_02", RoomBedroom },
            { "bathtub_01", RoomBathroom }, { "toilet_01", RoomBathroom },
            { "bath_sink_01", RoomBathroom }, { "laundry_basket_01", RoomBathroom },
            { "towel_rack_01", RoomBathroom },
            { "rug_02", RoomDecor }, { "rug_03", RoomDecor }, { "plant_02", RoomDecor },
            { "plant_03", RoomDecor }, { "wall_art_01", RoomDecor },
            { "lamp_table_01", RoomDecor }, { "bookshelf_02", RoomDecor },
            { "mirror_floor_01", RoomBedroom }, { "mirror_wall_01", RoomBathroom },
        };

        /// <summary>
        /// Keyed by the five Room constants and read only by RoomName.
        /// </summary>
        private static readonly Dictionary<string, string> roomNames =
            new Dictionary<string, string>
        {
            { RoomLiving, "Гостиная" }, { RoomKitchen, "Кухня" },
            { RoomBedroom, "Спальня" }, { RoomBathroom, "Ванная" },
            { RoomDecor, "Декор" },
        };

        /// <summary>A catalog id's room tag; decor for anything unlisted.</summary>
        public static string Room(string catalogId)
        {
            string room;
            // Both null and unknown ids give RoomDecor, so every result is a tag that roomNames
            // knows: "sofa_01" gives "living", while "shelf_99" and null give "decor".
            return catalogId != null && rooms.TryGetValue(catalogId, out room)
                ? room : RoomDecor;
        }

        public static string RoomName(string roomId)
        {
            string russian;
            // Uses the same fallback as Name: an unknown tag comes back as itself, and null
            // becomes a dash.
            return roomId != null && roomNames.TryGetValue(roomId, out russian)
                ? russian : (roomId ?? "—");
        }
    }
}
