/*
 * Turns a user-typed server address into a base URL ending in /v1, then appends route paths to
 * that base with a single separating slash.
 */
namespace RalteVio.Shared
{
    public static class BackendUrl
    {
        /// <summary>Нормализует базовый URL пользователя: trims, добавляет протокол и /v1. null — пустой ввод.</summary>
        public static string Normalize(string baseUrl)
        {
            if (string.IsNullOrWhiteSpace(baseUrl)) return null;
            string url = baseUrl.Trim().TrimEnd('/');
            if (!url.StartsWith("http://") && !url.StartsWith("https://")) url = "http://" + url;
            if (!url.EndsWith("/v1")) url += "/v1";
            return url;
        }

        public static string Combine(string normalizedBase, string path)
        {
            if (string.IsNullOrEmpty(path)) return normalizedBase;
            return normalizedBase + (path[0] == '/' ? path : "/" + path);
        }
    }
}
