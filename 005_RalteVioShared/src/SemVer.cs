/*
 * Parses version strings into comparable values and uses them to decide whether a client needs
 * updating. TryParse strips an optional v prefix, checks and drops build metadata, and splits the
 * pre-release part off at the first dash. It then reads up to three numeric core parts. Parse and
 * the string Compare both rely on it. CompareTo orders by the core numbers and then by the
 * pre-release identifiers. VersionCheck.Evaluate applies that order against a minimum and a latest
 * version.
 */
using System;
using System.Globalization;

namespace RalteVio.Shared
{
    /// <summary>
    /// Узкий semver-парсер версий клиента.
    /// 1.4.2 / v1.4.2 / 1.4.2-beta.1 / 1.4.2+abc — допустимы; больше трёх компонентов — нет, как и числа длиннее 9 цифр.
    /// Отсутствие pre-release старше наличия того же core; числовые идентификаторы — численно, не лексикографически.
    /// </summary>
    public sealed class SemVer : IComparable<SemVer>
    {
        public readonly int Major;
        public readonly int Minor;
        public readonly int Patch;
        /// <summary>Идентификаторы pre-release без ведущего '-'; string.Empty — релизная версия.</summary>
        public readonly string PreRelease;

        public SemVer(int major, int minor, int patch, string preRelease)
        {
            Major = major; Minor = minor; Patch = patch;
            // A null pre-release becomes empty, so IsPreRelease and CompareTo never see null.
            PreRelease = preRelease ?? string.Empty;
        }

        public bool IsPreRelease { get { return PreRelease.Length > 0; } }

        /// <summary>Разбор без исключений; метаданные сборки после '+' игнорируются.</summary>
        public static bool TryParse(string text, out SemVer version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(text)) return false;
            string s = text.Trim();
            // Only one leading v or V is removed; "vv1.0" then fails on the core digits.
            if (s[0] == 'v' || s[0] == 'V') s = s.Substring(1);
            int plus = s.IndexOf('+');
            if (plus >= 0)
            {
                // Build metadata must still be well formed, so "1.0+" or "1.0+a..b" is rejected
                // even though the metadata is then dropped.
                if (!ValidIdentifiers(s.Substring(plus + 1))) return false;
                s = s.Substring(0, plus);
            }
            string pre = string.Empty;
            // The first dash splits core from pre-release. Later dashes stay in the identifiers,
            // so "1.4.2-beta-1" has the pre-release "beta-1".
            int dash = s.IndexOf('-');
            if (dash >= 0)
            {
                pre = s.Substring(dash + 1);
                if (!ValidIdentifiers(pre)) return false;
                s = s.Substring(0, dash);
            }
            // Missing core parts stay 0, so "1" parses as 1.0.0 and "1.4" as 1.4.0. An empty core
            // such as "-beta" fails in TryParseNumber.
            string[] parts = s.Split('.');
            if (parts.Length < 1 || parts.Length > 3) return false;
            int[] n = new int[3];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!TryParseNumber(parts[i], out n[i])) return false;
            }
            version = new SemVer(n[0], n[1], n[2], pre);
            return true;
        }

        public static SemVer Parse(string text)
        {
            SemVer v;
            // Throwing counterpart of TryParse for callers that treat a bad version as an error.
            if (!TryParse(text, out v)) throw new FormatException("Неверная версия: " + text);
            return v;
        }

        /// <summary>Сравнение строк: unparseable всегда младше parseable, две unparseable равны.</summary>
        public static int Compare(string a, string b)
        {
            SemVer sa, sb;
            bool ma = TryParse(a, out sa), mb = TryParse(b, out sb);
            if (!ma || !mb)
            {
                // With exactly one side parseable, that side ranks higher; when neither parses,
                // the result is 0.
                if (ma != mb) return ma ? 1 : -1;
                return 0;
            }
            return sa.CompareTo(sb);
        }

        /// <summary>Сначала major/minor/patch; без pre-release выше с тем же core; списки pre-release — поидентификаторно.</summary>
        public int CompareTo(SemVer other)
        {
            // Any version ranks above null.
            if (other == null) return 1;
            int c = Major.CompareTo(other.Major);
            if (c != 0) return c;
            c = Minor.CompareTo(other.Minor);
            if (c != 0) return c;
            c = Patch.CompareTo(other.Patch);
            if (c != 0) return c;
            if (IsPreRelease && other.IsPreRelease)
            {
                // Compares pre-release lists identifier by identifier; "beta.2" against "beta.10"
                // matches on beta, then 2 < 10 numerically gives -1.
                string[] x = PreRelease.Split('.'), y = other.PreRelease.Split('.');
                int len = Math.Min(x.Length, y.Length);
                for (int i = 0; i < len; i++)
                {
                    int nx, ny;
                    bool numX = TryParseNumber(x[i], out nx), numY = TryParseNumber(y[i], out ny);
                    if (numX && numY) c = nx.CompareTo(ny);
                    else if (numX) c = -1; // числовой идентификатор младше буквенного
                    else if (numY) c = 1;
                    else c = string.CompareOrdinal(x[i], y[i]);
                    // Normalises ordinal string differences to -1 or 1.
                    if (c != 0) return c < 0 ? -1 : 1;
                }
                // When one list is a prefix of the other, the shorter ranks lower, so "alpha" <
                // "alpha.1".
                return x.Length.CompareTo(y.Length);
            }
            // Same core, and either both are releases (equal) or one is a pre-release, which ranks
            // below the release.
            if (IsPreRelease == other.IsPreRelease) return 0;
            return IsPreRelease ? -1 : 1;
        }

        /// <summary>Один цифровой компонент до 9 цифр; без знаков и пробелов; ведущие нули допустимы.</summary>
        private static bool TryParseNumber(string s, out int value)
        {
            value = 0;
            // Nine digits at most keeps every value under int.MaxValue, so the int.TryParse below
            // cannot overflow.
            if (string.IsNullOrEmpty(s) || s.Length > 9) return false;
            // The explicit digit scan rejects anything that is not an ASCII digit before parsing.
            for (int i = 0; i < s.Length; i++) if (s[i] < '0' || s[i] > '9') return false;
            return int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>Непустые dot-separated идентификаторы из [0-9A-Za-z-].</summary>
        private static bool ValidIdentifiers(string s)
        {
            // Empty input is rejected, so a trailing "-" or "+" fails.
            if (string.IsNullOrEmpty(s)) return false;
            foreach (string id in s.Split('.'))
            {
                // An empty identifier from "a..b" or a trailing dot is rejected.
                if (id.Length == 0) return false;
                for (int i = 0; i < id.Length; i++)
                {
                    char c = id[i];
                    bool ok = (c >= '0' && c <= '9') || (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') || c == '-';
                    if (!ok) return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Сравнение версии клиента с данными сервера.
    /// Нераспознанная версия клиента или отсутствие данных сервера — Unknown; версия ниже min — UpdateRequired.
    /// </summary>
    public static class VersionCheck
    {
        public static UpdateStatus Evaluate(string current, string latest, string min)
        {
            SemVer cur;
            // An unparseable client version gives Unknown, whatever the server sent.
            if (!SemVer.TryParse(current, out cur)) return UpdateStatus.Unknown;
            SemVer floor, head;
            bool hasMin = SemVer.TryParse(min, out floor), hasLatest = SemVer.TryParse(latest, out head);
            // If only one of min and latest parses, the check runs with that one alone.
            if (!hasMin && !hasLatest) return UpdateStatus.Unknown;
            // min is checked before latest; for example, current 1.2.0 with min 1.3.0 and latest
            // 1.5.0 gives UpdateRequired, not UpdateAvailable.
            if (hasMin && cur.CompareTo(floor) < 0) return UpdateStatus.UpdateRequired;
            if (hasLatest && cur.CompareTo(head) < 0) return UpdateStatus.UpdateAvailable;
            // Also the result when the current version is equal to or newer than latest.
            return UpdateStatus.UpToDate;
        }

        /// <summary>Открываемая ссылка с сервера только https/http; иначе страница загрузок сайта.</summary>
        public static string SafeDownloadUrl(string downloadUrl)
        {
            if (!string.IsNullOrWhiteSpace(downloadUrl))
            {
                string s = downloadUrl.Trim();
                // Keeps only trimmed http or https links, with the scheme matched
                // case-insensitively; any other value falls through to the fixed download page.
                if (s.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) return s;
            }
            return ReleaseConfig.DownloadPageUrl;
        }
    }
}
