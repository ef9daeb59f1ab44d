/*
 * Decides whether a single word is profane and masks such words in free text with asterisks. Apply
 * splits text into runs of letters and passes each run to IsBadWord. IsBadWord lowercases the word
 * and tests it against an exact-form set, an exception prefix, roots matched anywhere, roots
 * matched at the start, and roots matched after a prefix. FilteredOrEmpty wraps Apply and returns
 * an empty string when nothing was masked.
 */
using System;
using System.Collections.Generic;

namespace RalteVio.Net
{
    // Фильтр брани: список корней и набор точных форм. Найденные слова
    // заменяются звёздочками.
    public static class ChatFilter
    {
        // Корни, которые ищутся в любом месте слова.
        private static readonly string[] Anywhere = { "пизд", "fuck", "долбоеб", "шлюх" };
        private static readonly string[] PrefixedStart = { "еб", "хуй", "хуе", "хуя", "хуи" };
        /// <summary>
        /// The empty first entry lets the PrefixedStart roots match at index zero, with no prefix
        /// at all.
        /// </summary>
        private static readonly string[] Prefixes = { string.Empty, "за", "на", "по", "от", "вы", "у", "съ", "разъ", "изъ", "подъ", "въ", "до", "пере", "при", "ни" };
        private static readonly string[] Start = { "бля", "мудак", "мудач", "мудил", "пидор", "пидар", "пидр", "залуп", "гандон", "shit", "bitch", "cunt", "asshole" };

        // Точные формы: поиск по корню «сук» задевал бы и мирные слова.
        private static readonly HashSet<string> Exact = new HashSet<string>
        {
            "сука", "суки", "суку", "суке", "сукой", "суками", "сучара", "сучка"
        };

        public static bool IsBadWord(string word)
        {
            if (string.IsNullOrEmpty(word))
            {
                return false;
            }
            // «ё» приводится к «е», чтобы оба написания совпадали с корнями.
            var lower = word.ToLowerInvariant().Replace('ё', 'е');
            // Exact forms are checked before the exception below, so they are flagged even if they
            // share its start.
            if (Exact.Contains(lower))
            {
                return true;
            }
            // «бляш» — бляшка, не брань.
            if (lower.StartsWith("бляш", StringComparison.Ordinal))
            {
                // This return comes before every root loop, so a word starting with this exception
                // is never flagged, even if a root appears later in it.
                return false;
            }
            for (var i = 0; i < Anywhere.Length; i++)
            {
                if (lower.Contains(Anywhere[i]))
                {
                    return true;
                }
            }
            for (var i = 0; i < Start.Length; i++)
            {
                if (lower.StartsWith(Start[i], StringComparison.Ordinal))
                {
                    return true;
                }
            }
            for (var i = 0; i < Prefixes.Length; i++)
            {
                var prefix = Prefixes[i];
                if (!lower.StartsWith(prefix, StringComparison.Ordinal))
                {
                    continue;
                }
                // Корни PrefixedStart ищутся в начале слова или сразу после приставки.
                for (var j = 0; j < PrefixedStart.Length; j++)
                {
                    // Compares lower from index prefix.Length against the whole root. With prefix
                    // "за" the comparison starts at index 2. If the word ends early, the compared
                    // lengths differ and the result is nonzero, so a word that is only a prefix
                    // never matches.
                    if (string.CompareOrdinal(lower, prefix.Length, PrefixedStart[j], 0, PrefixedStart[j].Length) == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Заменяет каждое бранное слово звёздочками той же длины.
        public static string Apply(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text ?? string.Empty;
            }
            // The copy is made only on the first hit, so text with nothing to mask comes back as
            // the very same instance, which FilteredOrEmpty relies on.
            char[] chars = null;
            var index = 0;
            while (index < text.Length)
            {
                // Any non-letter, including digits, hyphens and apostrophes, ends a word, so
                // "ab-cd" is checked as two words.
                if (!char.IsLetter(text[index]))
                {
                    index++;
                    continue;
                }
                var start = index;
                while (index < text.Length && char.IsLetter(text[index]))
                {
                    index++;
                }
                if (!IsBadWord(text.Substring(start, index - start)))
                {
                    continue;
                }
                if (chars == null)
                {
                    chars = text.ToCharArray();
                }
                // Only the word's letters are replaced, so length and punctuation stay unchanged:
                // a five-letter match becomes five asterisks.
                for (var i = start; i < index; i++)
                {
                    chars[i] = '*';
                }
            }
            return chars == null ? text : new string(chars);
        }

        // Пустая строка значит «чисто»: фильтр ничего не заменил.
        public static string FilteredOrEmpty(string text)
        {
            var filtered = Apply(text);
            // Null input also yields an empty string, because Apply maps null to empty.
            return !ReferenceEquals(filtered, text) && filtered != text ? filtered : string.Empty;
        }
    }
}
