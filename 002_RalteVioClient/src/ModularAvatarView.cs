/*
 * Switches a modular character's child skinned meshes on and off to match an appearance state, and
 * drives simple procedural face animation. A module description is loaded once from Resources; it
 * maps catalog ids to mesh names and slots, and lists body regions to hide and skin texture files.
 * Each LateUpdate picks a state from the preview override, the standalone state or the avatar's
 * replicated appearance, builds a string key from it, and reruns Apply only when that key changes.
 * Apply toggles modules, tints hair, dyes clothes, sets face baselines and swaps in a base-body
 * mesh with the hidden regions' triangles removed. Animate then writes blink, smile, mouth and
 * brow weights every frame, and static dictionaries share masked meshes, region arrays and skin
 * textures across all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RalteVio.Net;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using UnityEngine;
using UnityEngine.Rendering;

namespace RalteVio.Client
{
    /// <summary>Модульный человек Tripo: меши-модули включаются по слотам внешности.</summary>
    public sealed class ModularAvatarView : MonoBehaviour
    {
        public const string ResourceDir = "RalteVio/TripoV2/";

        static TripoModulesDto modules;
        static bool modulesLoaded;

        static TripoModulesDto Modules
        {
            get
            {
                if (!modulesLoaded)
                {
                    // Set before loading so a missing or unparsable asset is tried and logged
                    // once; later reads return the cached null.
                    modulesLoaded = true;
                    var asset = Resources.Load<TextAsset>(ResourceDir + "modules");
                    modules = asset != null ? CozyJson.TryDeserialize<TripoModulesDto>(asset.text) : null;
                    if (modules == null)
                        Debug.LogWarning("[Cozy] нет " + ResourceDir + "modules.json — модульный вид без описания");
                }
                return modules;
            }
        }

        /// <summary>
        /// Checks every child renderer, inactive ones included, for either base body name.
        /// </summary>
        public static bool IsModular(GameObject root)
        {
            foreach (var r in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.name == "Base_Body_F" || r.name == "Base_Body_M")
                    return true;
            return false;
        }

        PlayerAvatar avatar;
        /// <summary>
        /// Last key passed to Apply; it stays null until the first apply, so the first frame with a
        /// usable state always applies.
        /// </summary>
        string appliedKey;

        public string AppliedKey => appliedKey;
        public bool IsMale { get; private set; }

        /// <summary>Mesh-name ассета каталога, для расчёта слотов локально.</summary>
        public static string MeshFor(string catalogId)
        {
            // Linear scan where the first module whose CatalogId matches wins; returns null when
            // there is no description, no id or no match.
            var m = Modules;
            if (m == null || catalogId == null) return null;
            foreach (var mod in m.Modules)
                if (mod.CatalogId == catalogId)
                    return mod.Mesh;
            return null;
        }

        /// <summary>Активен ли меш модуля.</summary>
        public bool IsMeshActive(string mesh)
        {
            return mesh != null && renderers.TryGetValue(mesh, out var r) && r.gameObject.activeSelf;
        }

        /// <summary>
        /// Renderers are keyed by GameObject name, so of two children with the same name the later
        /// one in Awake wins.
        /// </summary>
        readonly Dictionary<string, SkinnedMeshRenderer> renderers = new Dictionary<string, SkinnedMeshRenderer>();
        /// <summary>
        /// Unmasked shared meshes captured in Awake, so each masking starts from the source mesh
        /// rather than an already masked copy.
        /// </summary>
        readonly Dictionary<string, Mesh> originalMesh = new Dictionary<string, Mesh>();
        /// <summary>
        /// A region's index here is both its bit in the hidden mask and its decoded vertex-color
        /// id; for example "Neck" is index 1, which is bit value 2, and vertex R of 2/16 decodes to
        /// 2 − 1 = 1.
        /// </summary>
        static readonly string[] RegionOrder =
            { "Torso", "Neck", "UpperArm", "LowerArm", "Hand", "UpperLeg", "LowerLeg", "Foot", "Head", "Hips" };
        static readonly int BaseMapId = Shader.PropertyToID("_BaseMap");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int ColorId = Shader.PropertyToID("_Color");
        /// <summary>
        /// Null results are stored as well, so a missing skin texture is loaded and warned about
        /// only once.
        /// </summary>
        static readonly Dictionary<string, Texture2D> textureCache = new Dictionary<string, Texture2D>();

        void Awake()
        {
            foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                renderers[r.name] = r;
                originalMesh[r.name] = r.sharedMesh;
            }
            // The event is static, so it is unsubscribed in OnDestroy to stop a destroyed view
            // from receiving it.
            PlayerAvatar.EmotePlayed += OnEmote;
        }

        void OnDestroy() { PlayerAvatar.EmotePlayed -= OnEmote; }

        void OnEmote(PlayerAvatar who, int emoteId)
        {
            // Every avatar's emotes arrive here, so only the PlayerAvatar on this same GameObject
            // is handled.
            if (who == null || who.gameObject != gameObject) return;
            smileUntil = Time.time + 2.5f;
            if (emoteId == 2) mouthUntil = Time.time + 1.5f;
        }

        void LateUpdate()
        {
            // Looked up lazily and retried each frame while absent.
            if (avatar == null) avatar = GetComponent<PlayerAvatar>();
            AppearanceState raw;
            string key;
            // The standalone path needs no PlayerAvatar and no spawn; PreviewOverride still takes
            // precedence over the standalone state.
            if (avatar == null && Standalone.HasValue && Modules != null)
            {
                raw = PreviewOverride ?? Standalone.Value;
                key = Key(raw);
                if (key != appliedKey) Apply(raw, key);
                Animate();
                return;
            }
            if (avatar == null || !avatar.IsSpawned || Modules == null) return;
            // Превью магазина/примерочной: тот же рендерер, но из простого состояния превью.
            raw = PreviewOverride ?? avatar.Appearance.Value;
            key = Key(raw);
            if (key != appliedKey) Apply(raw, key);
            Animate();
        }

        /// <summary>
        /// Every field is joined with "|", so changing any single field, for example only
        /// ShoesColor, yields a new key and triggers Apply.
        /// </summary>
        static string Key(AppearanceState s) =>
            s.Body + "|" + s.Skin + "|" + s.Hair + "|" + s.HairColor + "|" + s.Top + "|" + s.Bottom + "|"
            + s.Shoes + "|" + s.Accessories + "|" + s.Head + "|" + s.Face + "|" + s.Eyes + "|"
            + s.TopColor + "|" + s.BottomColor + "|" + s.ShoesColor;

        void Apply(AppearanceState raw, string key)
        {
            appliedKey = key;
            // Defaults are filled in first so the slot lookups below see complete ids.
            var dto = AppearanceCatalog.WithDefaults(raw.ToDto());
            var m = Modules;
            // Male only when Body is exactly "body_base_02"; any other body id uses the female
            // base.
            IsMale = dto.Body == "body_base_02";
            var bodyKey = IsMale ? "M" : "F";
            // The description's Base map can rename the base meshes; without an entry the built-in
            // Base_Body_F/Base_Body_M names are used.
            var baseMesh = m.Base.ContainsKey(bodyKey) ? m.Base[bodyKey] : (IsMale ? "Base_Body_M" : "Base_Body_F");
            var hideMesh = m.Base.ContainsKey(IsMale ? "F" : "M") ? m.Base[IsMale ? "F" : "M"]
                : (IsMale ? "Base_Body_F" : "Base_Body_M");

            var wornIds = new HashSet<string> { dto.Top, dto.Bottom, dto.Shoes, dto.Hair };
            foreach (var acc in dto.Accessories) wornIds.Add(acc);
            // Скрытие слоёв тела (Base_Body_3): шапка/копюшон убирает часть головы и волос,
            // сапоги/юбка убирают низ ног. Маска строится по vertex-colors R баз тела.
            bool hideHair = false;
            int hiddenMask = 0;
            // The first pass collects hideHair and the region mask from all worn modules before
            // any renderer changes, so the hair test below holds regardless of module order. A
            // worn module hiding "UpperLeg" and "LowerLeg" sets bits 5 and 6, giving mask 96;
            // unknown region names give index −1 and are ignored.
            foreach (var mod in m.Modules)
            {
                if (mod.CatalogId == null || !wornIds.Contains(mod.CatalogId)) continue;
                if (mod.HidesHair) hideHair = true;
                foreach (var region in mod.Hides)
                {
                    int idx = Array.IndexOf(RegionOrder, region);
                    if (idx >= 0) hiddenMask |= 1 << idx;
                }
            }
            // Every described module with a renderer gets SetActive, so modules no longer worn are
            // switched off here.
            foreach (var mod in m.Modules)
            {
                if (mod.Mesh == null || !renderers.TryGetValue(mod.Mesh, out var r)) continue;
                // Шапка (beanie/кепка/капюшон) заменяет прическу.
                bool on = mod.CatalogId != null && wornIds.Contains(mod.CatalogId)
                          && !(mod.Slot == "hair" && hideHair);
                r.gameObject.SetActive(on);
                // Fit_M is driven to 100 on the male base and 0 on the female one.
                if (on && mod.FitM) SetBlend(r, "Fit_M", IsMale ? 100f : 0f);
                if (on && mod.Slot == "hair" && m.HairTint) Tint(r, HairColor(dto.HairColor));
                if (on && (mod.Slot == "top" || mod.Slot == "bottom" || mod.Slot == "shoes"))
                    Dye(r, ClothColorFor(dto, mod.Slot));
            }
            ApplyFace(dto);
            // The other base is hidden before this one is shown, so if both keys name the same
            // mesh it ends up active.
            if (renderers.TryGetValue(hideMesh, out var o)) o.gameObject.SetActive(false);
            if (renderers.TryGetValue(baseMesh, out var b))
            {
                b.gameObject.SetActive(true);
                // Masking always starts from the original mesh; a zero mask returns that original
                // unchanged.
                b.sharedMesh = MaskedMesh(baseMesh, originalMesh[baseMesh], hiddenMask);
                var skin = SkinTexture(bodyKey, dto.Skin);
                SetTexture(b, skin);
                // Лицо в пакете — одна плоскость; кожу берём у женской атласной базы (единый оттенок).
                var faceSkin = SkinTexture("F", dto.Skin);
                foreach (var faceMesh in m.Face)
                    if (renderers.TryGetValue(faceMesh, out var f)) SetTexture(f, faceSkin);
            }
        }

        /// <summary>Цвет покраски для слота одежды (верх/низ/обувь).</summary>
        static string ClothColorFor(AppearanceDto dto, string slot)
        {
            // Any slot other than "top" or "bottom" falls through to the shoes color.
            if (slot == "top") return dto.TopColor;
            if (slot == "bottom") return dto.BottomColor;
            return dto.ShoesColor;
        }

        /// <summary>Базовая текстура — _BaseMap материала ассета; ClothDye запекает в неё тон выбранного цвета.</summary>
        void Dye(SkinnedMeshRenderer r, string colorId)
        {
            // A renderer without a shared material passes a null base texture to ClothDye.Get.
            var src = r.sharedMaterial;
            Texture baseTex = null;
            if (src != null)
                baseTex = src.HasProperty(BaseMapId) ? src.GetTexture(BaseMapId) : src.mainTexture;
            SetTexture(r, ClothDye.Get(baseTex, colorId));
        }

        /// <summary>Лицо: базовые веса морфов улыбки/бровей/прищура/век и масштаб кости головы
        /// по выбранным вариантам лица, глаз и головы.</summary>
        void ApplyFace(AppearanceDto dto)
        {
            // Only baselines are stored here; Animate reads them each frame. For example
            // "face_freckles_01" gives smile 20 and brow-up 35.
            baseSmile = dto.Face == "face_smile_01" ? 35f
                : dto.Face == "face_freckles_01" ? 20f : 0f;
            baseBrowUp = dto.Face == "face_freckles_01" ? 35f : 0f;
            baseSquint = dto.Eyes == "eyes_almond_01" ? 35f : 0f;
            baseBlink = dto.Eyes == "eyes_sleepy_01" ? 38f : 0f;
            // Варианты головы — масштаб кости Head, а не блендшейп тела.
            headScale = dto.Head == "head_oval_01" ? new Vector3(0.97f, 1.04f, 0.98f)
                : dto.Head == "head_square_01" ? new Vector3(1.05f, 0.98f, 1.02f) : Vector3.one;
        }

        Transform headBone;
        bool headSearched;
        Vector3 headScale = Vector3.one;

        void ApplyHeadScale()
        {
            // The search runs once; the first Transform named "Head" in hierarchy order is used,
            // and if none exists it is not searched again.
            if (!headSearched)
            {
                headSearched = true;
                foreach (var t in GetComponentsInChildren<Transform>(true))
                    if (t.name == "Head") { headBone = t; break; }
            }
            // Scale is written only when it differs from the target.
            if (headBone != null && headBone.localScale != headScale)
                headBone.localScale = headScale;
        }

        /// <summary>
        /// One reusable block per view; callers read the renderer's current block into it first so
        /// properties set earlier survive.
        /// </summary>
        MaterialPropertyBlock block;

        static Color HairColor(string id)
        {
            // The catalog entry's first three values become RGB; a null or unknown id gives the
            // fixed fallback color.
            return id != null && AppearanceCatalog.HairColors.TryGetValue(id, out var v)
                ? new Color(v[0], v[1], v[2], 1f)
                : new Color(0.42f, 0.27f, 0.17f, 1f);
        }

        void Tint(Renderer r, Color c)
        {
            if (block == null) block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            // Both _BaseColor and _Color are set so either shader property convention picks up the
            // tint.
            block.SetColor(BaseColorId, c);
            block.SetColor(ColorId, c);
            r.SetPropertyBlock(block);
        }

        void SetTexture(Renderer r, Texture2D tex)
        {
            if (block == null) block = new MaterialPropertyBlock();
            r.GetPropertyBlock(block);
            // A null texture clears the whole block, so any hair tint or earlier texture on this
            // renderer is dropped and the material's own values show.
            if (tex == null)
            {
                block.Clear();
            }
            else
            {
                block.SetTexture(BaseMapId, tex);
                block.SetTexture(MainTexId, tex);
            }
            r.SetPropertyBlock(block);
        }

        /// <summary>Текстура кожи для базы пола из Resources; null, если описания нет.</summary>
        static Texture2D SkinTexture(string baseKey, string skinId)
        {
            var m = Modules;
            if (m == null || !m.SkinTextures.TryGetValue(baseKey, out var files) || files == null || files.Count == 0)
                return null;
            // The skin's position in AppearanceCatalog.Skin selects the file; an unknown id (−1)
            // becomes 0, and so does an index past the list, e.g. index 3 with two files.
            int idx = Mathf.Max(0, Array.IndexOf(AppearanceCatalog.Skin, skinId));
            if (idx >= files.Count) idx = 0;
            var name = Path.GetFileNameWithoutExtension(files[idx]); // material-slot_skin-01
            // Keyed by file name without extension, shared by every instance.
            if (textureCache.TryGetValue(name, out var cached)) return cached;
            var tex = Resources.Load<Texture2D>(ResourceDir + "Skin/" + name);
            if (tex == null) Debug.LogWarning("[Cozy] нет текстуры кожи " + name);
            textureCache[name] = tex;
            return tex;
        }

        static void SetBlend(SkinnedMeshRenderer r, string shape, float weight)
        {
            // A missing mesh or blend shape is silently skipped.
            if (r.sharedMesh == null) return;
            int i = r.sharedMesh.GetBlendShapeIndex(shape);
            if (i >= 0) r.SetBlendShapeWeight(i, weight);
        }

        // ---- vertex-color body masks (Base_Body_3) ----
        static readonly Dictionary<string, Mesh> maskedCache = new Dictionary<string, Mesh>();
        /// <summary>
        /// Region arrays are keyed by the Mesh instance, masked meshes by name plus mask, so each
        /// mask combination is built once.
        /// </summary>
        static readonly Dictionary<Mesh, int[]> regionCache = new Dictionary<Mesh, int[]>();

        /// <summary>R вершин однослойной чёрной базы тела кодирует область в 1/16; кодировка
        /// (sRGB или линейная) определяется по тому, какая даёт целые 1/16.</summary>
        static Mesh MaskedMesh(string name, Mesh source, int hiddenMask)
        {
            if (source == null || hiddenMask == 0) return source;
            string key = name + "#" + hiddenMask;
            // The null check also rejects a cached mesh that Unity has since destroyed.
            if (maskedCache.TryGetValue(key, out var cached) && cached != null) return cached;
            if (!regionCache.TryGetValue(source, out var regions))
            {
                if (!source.isReadable) { Debug.LogWarning("[Cozy] меш " + name + " не Read/Write — маски тела выключены"); return source; }
                var colors = source.colors;
                regions = new int[source.vertexCount];
                bool hasColors = colors != null && colors.Length == regions.Length;
                // Without per-vertex colors every region becomes −1, so the copy below keeps all
                // triangles.
                int mode = hasColors ? DetectColorSpace(colors) : 0;
                for (int v = 0; v < regions.Length; v++)
                    regions[v] = hasColors ? Mathf.RoundToInt(Decode(colors[v].r, mode) * 16f) - 1 : -1;
                Debug.Log("[Cozy] mask regions " + name + " colorMode=" + mode + " verts=" + regions.Length);
                regionCache[source] = regions;
            }
            // The copy keeps the source's vertex data; only its triangle lists are replaced below.
            var mesh = UnityEngine.Object.Instantiate(source);
            mesh.name = source.name + "_mask" + hiddenMask;
            for (int sm = 0; sm < mesh.subMeshCount; sm++)
            {
                var tris = source.GetTriangles(sm);
                var kept = new List<int>(tris.Length);
                for (int t = 0; t < tris.Length; t += 3)
                {
                    // A triangle is dropped only when all three vertices are hidden, so triangles
                    // straddling a region border stay.
                    bool drop = Hidden(regions, tris[t], hiddenMask) && Hidden(regions, tris[t + 1], hiddenMask)
                                                                     && Hidden(regions, tris[t + 2], hiddenMask);
                    if (!drop) { kept.Add(tris[t]); kept.Add(tris[t + 1]); kept.Add(tris[t + 2]); }
                }
                // Bounds are not recalculated, so the masked copy keeps the source bounds.
                mesh.SetTriangles(kept, sm, false);
            }
            maskedCache[key] = mesh;
            return mesh;
        }

        /// <summary>Меш тела без указанных областей BodyMask (для first-person: скрыть грудь и пр.).</summary>
        public static Mesh WithoutRegions(Mesh source, params string[] regions)
        {
            int mask = 0;
            foreach (var r in regions)
            {
                int i = Array.IndexOf(RegionOrder, r);
                if (i >= 0) mask |= 1 << i;
            }
            return source == null ? null : MaskedMesh("fp:" + source.name, source, mask);
        }

        static int DetectColorSpace(Color[] colors)
        {
            var err = new float[3];
            // Samples about 2000 vertices at most; the step is at least 1 for small meshes.
            int step = Mathf.Max(1, colors.Length / 2000);
            for (int v = 0; v < colors.Length; v += step)
                for (int m = 0; m < 3; m++)
                {
                    float s = Decode(colors[v].r, m) * 16f;
                    err[m] += Mathf.Abs(s - Mathf.Round(s));
                }
            int best = 0;
            // Ties keep the lower mode, so raw values win over a conversion with equal error.
            for (int m = 1; m < 3; m++) if (err[m] < err[best]) best = m;
            return best;
        }

        /// <summary>
        /// Mode 0 uses R as is, mode 1 converts gamma to linear, mode 2 converts linear to gamma.
        /// </summary>
        static float Decode(float r, int mode)
        {
            if (mode == 1) return Mathf.GammaToLinearSpace(r);
            if (mode == 2) return Mathf.LinearToGammaSpace(r);
            return r;
        }

        static bool Hidden(int[] regions, int v, int mask)
        {
            int r = regions[v];
            // The r < 31 bound keeps the shift within an int's bits.
            return r >= 0 && r < 31 && (mask & (1 << r)) != 0;
        }

        // ---- процедурная анимация лица ----
        float nextBlink, blinkUntil, smileUntil, mouthUntil;
        float baseSmile, baseSquint, baseBlink, baseBrowUp;

        /// <summary>Состояние превью для магазина/примерочной: меняется без реплики по сети.</summary>
        public AppearanceState? PreviewOverride;

        /// <summary>Превью одиночки: рендерер сам владеет своим состоянием (вместо реплики с сервера).</summary>
        public AppearanceState? Standalone;

        void Animate()
        {
            var t = Time.time;
            if (t >= nextBlink)
            {
                // A blink lasts 0.12 s and the next starts 2.5 to 5.5 s later.
                blinkUntil = t + 0.12f;
                nextBlink = t + UnityEngine.Random.Range(2.5f, 5.5f);
            }
            // While a timer runs its weight overrides the baseline; afterwards the baseline from
            // ApplyFace returns.
            float blink = t < blinkUntil ? 100f : baseBlink;
            float smile = t < smileUntil ? 100f : baseSmile;
            float mouth = t < mouthUntil ? 60f : 0f;
            ApplyHeadScale();
            foreach (var kv in renderers)
            {
                var r = kv.Value;
                if (!r.gameObject.activeInHierarchy) continue;
                // Only active body-base and Face_ meshes receive the face blend shapes.
                if (!kv.Key.StartsWith("Base_Body") && !kv.Key.StartsWith("Face_")) continue;
                SetBlend(r, "Blink_L", blink);
                SetBlend(r, "Blink_R", blink);
                SetBlend(r, "Smile", smile);
                SetBlend(r, "MouthOpen", mouth);
                // Форма глаз/бровей — и на базе, и на лице (независимо от варианта маски лица).
                SetBlend(r, "EyeSquint", baseSquint);
                SetBlend(r, "BrowUp", baseBrowUp);
            }
        }
    }
}
