/*
 * Keeps each avatar's body texture in step with its networked appearance state. LateUpdate turns
 * the state into a string key and does work only when that key differs from the one last applied.
 * On first use it finds the body renderers by material name. GetTexture builds the recolored
 * texture from base and mask pixels that EnsureLoaded reads once into static fields. The texture
 * is stored in a static cache shared by all avatars. Apply puts it on the renderers through a
 * MaterialPropertyBlock, so the shared material asset is never modified.
 */
using System.Collections.Generic;
using RalteVio.Net;
using RalteVio.Shared;
using Unity.Collections;
using UnityEngine;

namespace RalteVio.Client
{
    // Перекрашивает видимое тело аватара по четырём слотам внешности —
    // Skin / Top / Bottom / Shoes — в ОДНОЙ общей текстуре: базовый диффуз
    // умножается на поправку слота, вес которой берётся из маски
    // (r = верх, g = низ, b = обувь, a = кожа). Готовые текстуры кэшируются
    // по ключу состояния внешности.
    public sealed class TripoAppearanceView : MonoBehaviour
    {
        const string ResourceDir = "RalteVio/Tripo/";
        const string MaterialName = "M_Tripo_Body";
        /// <summary>
        /// The texture is set under both property names, so shaders that read either _BaseMap or
        /// _MainTex pick it up.
        /// </summary>
        static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");

        // Цвета слотов по id предмета внешности.
        static readonly Dictionary<string, Color> tints = new Dictionary<string, Color>
        {
            { "skin_medium_01", new Color(0.86f, 0.62f, 0.45f) },
            { "skin_tan_01", new Color(0.72f, 0.50f, 0.34f) },
            { "skin_dark_01", new Color(0.44f, 0.29f, 0.21f) },
            { "top_hoodie_01", new Color(0.55f, 0.83f, 0.72f) },
            { "top_sweater_01", new Color(0.93f, 0.75f, 0.33f) },
            { "bottom_shorts_01", new Color(0.86f, 0.76f, 0.58f) },
            { "bottom_skirt_01", new Color(0.55f, 0.37f, 0.6f) },
            { "shoes_slippers_01", new Color(0.96f, 0.7f, 0.78f) },
            { "shoes_boots_01", new Color(0.46f, 0.31f, 0.21f) },
        };

        private PlayerAvatar avatar;
        private Renderer[] targets;
        /// <summary>
        /// Starts null, so the first spawned frame always applies, as long as renderers are found.
        /// </summary>
        private string appliedKey;
        private MaterialPropertyBlock block;
        // Ресурсы общей текстуры (lazy).
        static bool loaded;
        /// <summary>
        /// Becomes true only after a complete, successful load. Together with loaded, it makes
        /// every later EnsureLoaded call return the first outcome.
        /// </summary>
        static bool available;
        static Color32[] basePixels, maskPixels;
        /// <summary>
        /// The width of the base image, used for both dimensions of every built texture.
        /// </summary>
        static int texSize;
        // Средний цвет тела по каждому слоту (tripo_means) — по нему
        // считается поправка слота.
        static Vector3 meanTop = Vector3.one, meanBottom = Vector3.one;
        /// <summary>
        /// Per-slot mean body colour. The default of one makes Factor return the slot's tint
        /// unchanged.
        /// </summary>
        static Vector3 meanShoes = Vector3.one, meanSkin = Vector3.one;
        /// <summary>
        /// Static, so avatars with the same appearance key share one built texture.
        /// </summary>
        static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

        // Ключ последнего примененного состояния.
        public string AppliedKey { get { return appliedKey; } }

        void LateUpdate()
        {
            if (avatar == null) avatar = GetComponent<PlayerAvatar>();
            if (avatar == null || !avatar.IsSpawned) return;
            AppearanceState state = avatar.Appearance.Value;
            string key = Key(state);
            if (key == appliedKey) return;

            // Префаб может достроить сцена: материалы ищем лениво и повторно.
            if (targets == null || targets.Length == 0) targets = FindTargets();
            // If no renderer matches yet, appliedKey stays unchanged and the search repeats next
            // frame.
            if (targets.Length == 0) return;
            Apply(state, key);
        }

        /// <summary>
        /// Includes inactive children. The prefix match also accepts material names with suffixes,
        /// such as the " (Instance)" that Unity appends to copies.
        /// </summary>
        Renderer[] FindTargets()
        {
            var found = new List<Renderer>();
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                Material m = r.sharedMaterial;
                if (m != null && m.name.StartsWith(MaterialName)) found.Add(r);
            }
            return found.ToArray();
        }

        /// <summary>
        /// Joins the four slot values with '|', so equal states map to the same key and therefore
        /// the same cached texture.
        /// </summary>
        static string Key(AppearanceState s)
            => s.Skin.ToString() + "|" + s.Top + "|" + s.Bottom + "|" + s.Shoes;

        /// <summary>
        /// appliedKey is recorded before the texture is built. If GetTexture returns null because
        /// resources are missing or no slot is recognized, the frame check does not retry every
        /// frame.
        /// </summary>
        void Apply(AppearanceState state, string key)
        {
            appliedKey = key;
            if (block == null) block = new MaterialPropertyBlock();
            Texture2D t = GetTexture(state, key);
            foreach (Renderer r in targets)
            {
                if (r == null) continue;
                // The existing block is read first so that other per-renderer overrides survive. A
                // null texture clears the block, which brings back the material's own texture.
                r.GetPropertyBlock(block);
                if (t == null) { block.Clear(); }
                else { block.SetTexture(BaseMapId, t); block.SetTexture(MainTexId, t); }
                r.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// A null, empty or unknown id returns false with white, and that slot is left as in the
        /// base image.
        /// </summary>
        static bool TryTint(string id, out Color c)
        {
            c = Color.white;
            return !string.IsNullOrEmpty(id) && tints.TryGetValue(id, out c);
        }

        // Общая текстура по состоянию: базовый диффуз × поправка слота по маске.
        static Texture2D GetTexture(AppearanceState state, string key)
        {
            bool hasTop = TryTint(state.Top.ToString(), out Color top);
            bool hasBottom = TryTint(state.Bottom.ToString(), out Color bottom);
            bool hasShoes = TryTint(state.Shoes.ToString(), out Color shoes);
            bool hasSkin = TryTint(state.Skin.ToString(), out Color skin);
            // Ни один слот не распознан — остаётся исходная текстура материала.
            if (!hasTop && !hasBottom && !hasShoes && !hasSkin) return null;
            // The tint check runs before the cache and the load, so unrecognized states never
            // trigger loading. The hit != null test skips cached textures that have since been
            // destroyed.
            if (cache.TryGetValue(key, out Texture2D hit) && hit != null) return hit;
            if (!EnsureLoaded()) return null;

            float t0 = Time.realtimeSinceStartup;
            Vector3 fTop = hasTop ? Factor(top, meanTop) : Vector3.one;
            Vector3 fBottom = hasBottom ? Factor(bottom, meanBottom) : Vector3.one;
            Vector3 fShoes = hasShoes ? Factor(shoes, meanShoes) : Vector3.one;
            Vector3 fSkin = hasSkin ? Factor(skin, meanSkin) : Vector3.one;

            // Each mask byte becomes a weight from 0 to 1. For example, r = 128 gives wTop of
            // about 0.502.
            var outPixels = new Color32[basePixels.Length];
            for (int i = 0; i < basePixels.Length; i++)
            {
                Color32 b = basePixels[i];
                Color32 m = maskPixels[i];
                float wTop = m.r * (1f / 255f);
                float wBottom = m.g * (1f / 255f);
                float wShoes = m.b * (1f / 255f);
                float wSkin = m.a * (1f / 255f);
                float mask = wTop + wBottom + wShoes + wSkin;
                // Pixels with almost no mask weight are copied as they are, keeping the base
                // alpha. Recolored pixels get alpha 255.
                if (mask <= 0.001f) { outPixels[i] = b; continue; }
                // Непокрытая маской доля пикселя остаётся базовой; сумма весов
                // больше 1 нормализуется.
                float rest = mask < 1f ? 1f - mask : 0f;
                float norm = mask > 1f ? 1f / mask : 1f;
                float fr = rest + (wTop * fTop.x + wBottom * fBottom.x + wShoes * fShoes.x + wSkin * fSkin.x) * norm;
                float fg = rest + (wTop * fTop.y + wBottom * fBottom.y + wShoes * fShoes.y + wSkin * fSkin.y) * norm;
                float fb = rest + (wTop * fTop.z + wBottom * fBottom.z + wShoes * fShoes.z + wSkin * fSkin.z) * norm;
                outPixels[i] = new Color32(
                    Clamp(b.r * fr), Clamp(b.g * fg), Clamp(b.b * fb), 255);
            }
            var tex = new Texture2D(texSize, texSize, TextureFormat.RGBA32, true);
            tex.name = "Tripo_" + key;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.anisoLevel = 2;
            tex.SetPixels32(outPixels);
            // Generates mipmaps, uploads, and marks the texture non-readable, which frees its
            // CPU-side pixel copy.
            tex.Apply(true, true);
            cache[key] = tex;
            Debug.Log("[Cozy] appearance texture " + key + " built in "
                + ((Time.realtimeSinceStartup - t0) * 1000f).ToString("0") + " ms");
            return tex;
        }

        /// <summary>
        /// Divides the target tint by the slot's mean colour, so a region whose average equals the
        /// mean comes out at the tint on average. Example: tint 0.55 over mean 0.5 gives 1.1. The
        /// 0.05 floor limits the factor to 20 times the tint; a mean of 0.02 with tint 0.5 uses
        /// 0.05 and gives 10.
        /// </summary>
        static Vector3 Factor(Color target, Vector3 mean)
            => new Vector3(target.r / Mathf.Max(mean.x, 0.05f),
                target.g / Mathf.Max(mean.y, 0.05f),
                target.b / Mathf.Max(mean.z, 0.05f));

        /// <summary>
        /// Values above 255 saturate, and fractions are truncated toward zero.
        /// </summary>
        static byte Clamp(float v) => v < 0f ? (byte)0 : (v > 255f ? (byte)255 : (byte)v);

        static bool EnsureLoaded()
        {
            if (loaded) return available;
            // Set before any loading, so a failed load is never attempted again.
            loaded = true;
            TextAsset baseAsset = Resources.Load<TextAsset>(ResourceDir + "tripo_base.png");
            TextAsset maskAsset = Resources.Load<TextAsset>(ResourceDir + "tripo_mask.png");
            TextAsset means = Resources.Load<TextAsset>(ResourceDir + "tripo_means");
            if (baseAsset == null || maskAsset == null)
            {
                Debug.LogWarning("[Cozy] нет ресурсов перекраски Tripo (" + ResourceDir +
                    ") — внешность не меняет вид");
                return false;
            }
            var baseTex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // The mask texture is created as linear, so its channel bytes are read as weights with
            // no sRGB conversion. LoadImage resizes both 2×2 textures to the decoded images.
            var maskTex = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
            if (!ImageConversion.LoadImage(baseTex, baseAsset.bytes)
                || !ImageConversion.LoadImage(maskTex, maskAsset.bytes)
                || baseTex.width != maskTex.width || baseTex.height != maskTex.height)
            {
                Debug.LogWarning("[Cozy] ресурсы перекраски Tripo повреждены");
                return false;
            }
            texSize = baseTex.width;
            basePixels = baseTex.GetPixels32();
            maskPixels = maskTex.GetPixels32();
            Destroy(baseTex);
            Destroy(maskTex);
            // Пиксели уже скопированы — исходные ресурсы больше не нужны.
            Resources.UnloadAsset(baseAsset);
            Resources.UnloadAsset(maskAsset);
            if (means != null)
            {
                // If the means asset is missing or its JSON does not parse into a dictionary, all
                // four means stay at one.
                Dictionary<string, float[]> dict = CozyJson.TryDeserialize<Dictionary<string, float[]>>(means.text);
                if (dict != null)
                {
                    meanTop = ReadMean(dict, "top"); meanBottom = ReadMean(dict, "bottom");
                    meanShoes = ReadMean(dict, "shoes"); meanSkin = ReadMean(dict, "skin");
                }
            }
            available = true;
            return true;
        }

        /// <summary>
        /// A missing key, a null array or fewer than three values gives Vector3.one for that slot.
        /// </summary>
        static Vector3 ReadMean(Dictionary<string, float[]> d, string k)
        { float[] a; return (d.TryGetValue(k, out a) && a != null && a.Length >= 3)
            ? new Vector3(a[0], a[1], a[2]) : Vector3.one; }
    }
}
