// Stand-in for Unity's engine: Resources.Load and TextAsset. Text files under the folder Resources/ next to the running
// assembly (the parts copy their Resources/ there) come back as TextAsset; placeholders registered in code come first.
using System;
using System.IO;
using System.Text;

namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        readonly byte[] content;

        internal TextAsset(string name, byte[] bytes) { this.name = name; content = bytes; }

        public byte[] bytes => (byte[])content.Clone();

        // UTF-8, without a leading byte-order mark.
        public string text
        {
            get
            {
                int skip = content.Length >= 3 && content[0] == 0xEF && content[1] == 0xBB && content[2] == 0xBF ? 3 : 0;
                return Encoding.UTF8.GetString(content, skip, content.Length - skip);
            }
        }
    }

    public static partial class Resources
    {
        public static T Load<T>(string path) where T : Object => Load(path) as T;

        public static Object Load(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            path = path.Replace('\\', '/').Trim('/');
            lock (registered)
            {
                if (registered.TryGetValue(path, out var asset) && asset) return asset;
            }

            string full = Path.Combine(AppContext.BaseDirectory, "Resources", path.Replace('/', Path.DirectorySeparatorChar));
            string dir = Path.GetDirectoryName(full), file = Path.GetFileName(full);
            if (!Directory.Exists(dir)) return null;
            foreach (var candidate in Directory.GetFiles(dir, file + ".*"))
            {
                if (Path.GetFileNameWithoutExtension(candidate) != file) continue;
                return new TextAsset(file, File.ReadAllBytes(candidate));
            }
            return null;
        }
    }
}
