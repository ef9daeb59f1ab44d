namespace RalteVio.Shared
{
    /// <summary>
    /// The emote list shared by the wheel and the quick slots: id, animation clip,
    /// menu label, bubble text, category and whether the clip loops. Three of them
    /// are dances, which loop.
    /// </summary>
    public static class EmoteCatalog
    {
        /// <summary>
        /// Value type, so copies taken from Get never alter the catalogue.
        /// </summary>
        public struct Entry
        {
            /// <summary>Emote id; entries are numbered from 1 in list order.</summary>
            public int Id;

            public string Clip;

            public string Label;

            public string Bubble;

            public EmoteCategory Category;

            public bool Loop;

            public Entry(int id, string clip, string label, string bubble, EmoteCategory category, bool loop)
            {
                Id = id;
                Clip = clip;
                Label = label;
                Bubble = bubble;
                Category = category;
                Loop = loop;
            }
        }

        /// <summary>The quick slots' contents, slot 1 to 4 in order.</summary>
        private static readonly int[] quickSlots = { 1, 2, 3, 4 };

        /// <summary>The order on the wheel — groups, not ids: the reactions, then
        /// the dances.</summary>
        private static readonly int[] wheelOrder = { 1, 2, 3, 5, 6, 7, 4, 8, 9 };

        /// <summary>
        /// Each entry's Id must equal its position plus one: every lookup indexes entries[emoteId -
        /// 1] without checking the Id field.
        /// </summary>
        private static readonly Entry[] entries =
        {
            new Entry(1, "AN_Wave", "Привет", "Привет!", EmoteCategory.Reaction, false),
            new Entry(2, "AN_Laugh", "Смех", "Ха-ха!", EmoteCategory.Reaction, false),
            new Entry(3, "AN_Clap", "Хлопать", "Браво!", EmoteCategory.Reaction, false),
            new Entry(4, "AN_Dance_01", "Танец 1", "Танцую!", EmoteCategory.Dance, true),
            new Entry(5, "AN_Shrug", "Не знаю", "Не знаю…", EmoteCategory.Reaction, false),
            new Entry(6, "AN_BlowKiss", "Поцелуй", "Чмок!", EmoteCategory.Reaction, false),
            new Entry(7, "AN_Surprise", "Удивление", "Ого!", EmoteCategory.Reaction, false),
            new Entry(8, "AN_Dance_02", "Танец 2", "Танцую!", EmoteCategory.Dance, true),
            new Entry(9, "AN_Dance_03", "Танец 3", "Танцую!", EmoteCategory.Dance, true),
        };

        /// <summary>
        /// Valid ids run 1..Count; adding an entry extends the range with no other change.
        /// </summary>
        public static int Count { get { return entries.Length; } }

        public static int QuickSlotCount { get { return quickSlots.Length; } }

        /// <summary>
        /// A clone, so callers cannot reorder the shared array.
        /// </summary>
        public static int[] WheelOrder { get { return (int[])wheelOrder.Clone(); } }

        public static bool IsValid(int emoteId)
        {
            return emoteId >= 1 && emoteId <= entries.Length;
        }

        public static Entry Get(int emoteId)
        {
            // Out of range (0, negatives, 10 and up) yields a placeholder with Id 0 and a null
            // clip rather than throwing.
            return IsValid(emoteId)
                ? entries[emoteId - 1]
                : new Entry(0, null, "?", "?", EmoteCategory.Reaction, false);
        }

        public static string Label(int emoteId)
        {
            // Returns the bubble text, not the menu label; MenuLabel gives the label. For id 1
            // this is "Привет!" while MenuLabel gives "Привет".
            return IsValid(emoteId) ? entries[emoteId - 1].Bubble : "?";
        }

        public static string MenuLabel(int emoteId)
        {
            return IsValid(emoteId) ? entries[emoteId - 1].Label : "?";
        }

        public static string Clip(int emoteId)
        {
            // Null for an invalid id, so callers must check before playing a clip.
            return IsValid(emoteId) ? entries[emoteId - 1].Clip : null;
        }

        public static bool IsLoop(int emoteId)
        {
            return IsValid(emoteId) && entries[emoteId - 1].Loop;
        }

        public static bool IsDance(int emoteId)
        {
            return IsValid(emoteId) && entries[emoteId - 1].Category == EmoteCategory.Dance;
        }

        /// <summary>Quick slot 1–4 → emote id, 0 for a slot out of range.</summary>
        public static int QuickSlot(int key)
        {
            // Keys are 1-based: key 1 reads quickSlots[0].
            if (key < 1 || key > quickSlots.Length)
            {
                return 0;
            }

            return quickSlots[key - 1];
        }

        /// <summary>Reverse lookup by clip name; 0 when no emote uses it.</summary>
        public static int FindByClip(string clip)
        {
            for (int index = 0; index < entries.Length; index++)
            {
                // Exact, case-sensitive match; a null clip matches no entry since every listed
                // clip is non-null.
                if (entries[index].Clip == clip)
                {
                    return entries[index].Id;
                }
            }

            return 0;
        }
    }
}
