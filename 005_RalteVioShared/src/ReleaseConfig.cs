using System;
using System.Globalization;
using RalteVio.Shared.Protocol;

namespace RalteVio.Shared
{
    /// <summary>
    /// Публичные константы релиза и выбор адреса API клиента.
    /// </summary>
    public static class ReleaseConfig
    {
        /// <summary>Фиксированный HTTPS-адрес API.</summary>
        public const string ProdBackendUrl = "https://api.game-backend.example";

        /// <summary>Ссылка на страницу скачивания.</summary>
        public const string DownloadPageUrl = "https://game-backend.example/download";

        /// <summary>GET-маршрут сервера с информацией о версии.</summary>
        public const string VersionPath = "/version";

        /// <summary>
        /// Адрес API, который реально использует клиент в заданном режиме.
        /// <paramref name="configured"/> — голый хост, полный Backend URL или пустая строка.
        /// Релиз: голый хост/http внешнего сервера → https; http://localhost или 127.0.0.1 остаётся;
        /// пустая строка → <see cref="ProdBackendUrl"/>.
        /// Вне релиза результат = trim(configured) (может быть пустым).
        /// </summary>
        public static string ResolveClientBackend(string configured, bool release)
        {
            // Whitespace-only input is treated as absent in both modes.
            string v = string.IsNullOrWhiteSpace(configured) ? null : configured.Trim();
            if (!release) return v; // вне релиза — trim(configured) как есть, null для пустой строки
            if (v == null) return ProdBackendUrl;
            // Explicit https is kept verbatim, including any path or port.
            if (v.StartsWith("https://", StringComparison.OrdinalIgnoreCase)) return v;
            if (v.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            {
                string rest = v.Substring("http://".Length);
                return IsLocalHost(HostOf(rest)) ? v : "https://" + rest;
            }
            // A bare host gets a scheme from its locality: "localhost:5000" gets http, and
            // "game.example" gets https.
            return (IsLocalHost(HostOf(v)) ? "http://" : "https://") + v;
        }

        /// <summary>
        /// Только host из URL или значения: без схемы, пути, query, fragment, userinfo, порта;
        /// IPv6 — без скобок; нижний регистр.
        /// </summary>
        public static string HostOf(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return string.Empty;
            string s = url.Trim();
            // The scheme is cut only at "://", so a value without a scheme is taken as starting
            // with the host.
            int scheme = s.IndexOf("://", StringComparison.Ordinal);
            if (scheme >= 0) s = s.Substring(scheme + 3);
            int cut = s.IndexOfAny(new[] { '/', '?', '#' });
            if (cut >= 0) s = s.Substring(0, cut);
            // LastIndexOf is used so that an '@' inside userinfo does not leave part of the
            // credentials in the host.
            int at = s.LastIndexOf('@');
            if (at >= 0) s = s.Substring(at + 1);
            // Bracketed IPv6 is handled before the port strip, because its colons are part of the
            // address. Example: "[::1]:8080" becomes "::1".
            if (s.StartsWith("[", StringComparison.Ordinal))
            {
                int close = s.IndexOf(']');
                // A missing closing bracket returns the remainder with the brackets trimmed.
                if (close <= 0) return s.Trim('[', ']');
                return s.Substring(1, close - 1);
            }
            // Any last colon is treated as a port separator. Example: "Host:443" becomes "host".
            int colon = s.LastIndexOf(':');
            if (colon >= 0) s = s.Substring(0, colon);
            return s.ToLowerInvariant();
        }

        /// <summary>
        /// Локальный хост: localhost, .localhost, .local, 127/8, 10/8, 192.168/16, 172.16/12, 169.254/16, ::1.
        /// </summary>
        public static bool IsLocalHost(string host)
        {
            if (string.IsNullOrEmpty(host)) return false;
            host = host.ToLowerInvariant();
            // Name checks come before the numeric parse, so "printer.local" counts as local
            // without being an IPv4 address.
            if (host == "localhost" || host == "::1" || host.EndsWith(".local", StringComparison.Ordinal) || host.EndsWith(".localhost", StringComparison.Ordinal)) return true;
            string[] parts = host.Split('.');
            if (parts.Length != 4) return false;
            int[] o = new int[4];
            for (int i = 0; i < 4; i++)
            {
                // NumberStyles.None rejects signs, spaces and hex, so "+1" or " 1" makes the host
                // non-local.
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out o[i]) || o[i] > 255) return false;
            }
            if (o[0] == 127 || o[0] == 10) return true;
            if (o[0] == 192 && o[1] == 168) return true;
            if (o[0] == 172 && o[1] >= 16 && o[1] <= 31) return true;
            if (o[0] == 169 && o[1] == 254) return true;
            return false;
        }
    }
}
