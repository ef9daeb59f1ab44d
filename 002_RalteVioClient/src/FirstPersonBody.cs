/*
 * Hides the local avatar's head renderers in first-person view while the torso, legs and head
 * shadow stay visible. Once Hidden is set, LateUpdate decides each frame whether to rebuild. A
 * rebuild runs Restore to undo everything recorded in entries, then Apply to hide the current head
 * renderers again. Apply records each renderer's layer and shadow mode in an Entry. It then either
 * moves the renderer to the first-person layer with a shadow-only clone, switches it to
 * ShadowsOnly, or forces rendering off. When the body mesh is among the hidden renderers, a clone
 * of it without head and neck is shown instead. Sync keeps the clones' blend shapes and the body's
 * property block matched to the originals.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace RalteVio.Client
{
    // режим «от первого лица»: головные рендереры собственного аватара прячутся, чтобы камера не тонула
    // в причёске и аксессуарах; корпус с ногами и тень головы остаются.
    //
    // слои: если в проекте заведён слой «LocalFirstPerson», головные рендереры переезжают туда, а тень
    // отбрасывает клон на исходном слое. Без слоя — фолбэк на ShadowsOnly (или отключение отрисовки).
    [DefaultExecutionOrder(200)]
    public sealed class FirstPersonBody : MonoBehaviour
    {
        /// <summary>
        /// IsClone matches names ending in these suffixes, so Apply and CountCandidates skip clones
        /// and FullyRestored can detect clones that were left behind.
        /// </summary>
        public const string ShadowSuffix = "_FPShadow";
        public const string HeadlessSuffix = "_FPHeadless";

        // области меша тела, вырезаемые из headless-клона (шея — чтобы не торчал обрубок)
        public static readonly string[] HiddenRegions = { "Head", "Neck" };

        /// <summary>
        /// Static, so the missing-layer warning is logged once for all instances, not once per
        /// avatar.
        /// </summary>
        static bool warnedNoLayer;

        /// <summary>
        /// Holds one Entry per hidden renderer. Restore walks this list to undo each change and
        /// then clears it.
        /// </summary>
        readonly List<Entry> entries = new List<Entry>();

        ModularAvatarView view;
        bool applied;
        /// <summary>
        /// The view's AppliedKey captured at Apply. LateUpdate rebuilds when the view reports a
        /// different key.
        /// </summary>
        string appliedKey;
        /// <summary>
        /// The number of head renderers found at Apply. It is compared with CountCandidates every
        /// 0.5 s.
        /// </summary>
        int appliedCount;
        float nextCheck;
        SkinnedMeshRenderer body;      // тело собранного аватара, иначе null
        SkinnedMeshRenderer headless;  // клон тела без головы
        Mesh headlessSource;           // меш тела, с которого снят клон (чтобы поймать смену)
        bool warnedHeadless;
        MaterialPropertyBlock block;   // блок свойств тела — копия в клон
        float nextBlockSync;           // блок копируется раз в 0.25 с
        readonly List<Renderer> scratch = new List<Renderer>(); // переиспользуется, чтобы не аллоцировать на каждый вызов
        /// <summary>
        /// -2 means the layer has not been looked up yet. NameToLayer returns -1 for a missing
        /// layer, so the lookup runs once and the result is shared by all instances.
        /// </summary>
        static int layerIndex = -2;

        public static int LayerIndex // -1 если слой не заведён
        {
            get { if (layerIndex == -2) layerIndex = LayerMask.NameToLayer("LocalFirstPerson"); return layerIndex; }
        }

        /// <summary>
        /// A snapshot of one renderer's original state and of the branch used to hide it, so
        /// Restore can undo exactly that branch.
        /// </summary>
        private sealed class Entry
        {
            public Renderer Original;
            public int OriginalLayer;
            public ShadowCastingMode OriginalShadows;
            /// <summary>
            /// True means the layer branch was used. False means ShadowsOnly or forceRenderingOff
            /// was used, so Restore resets the shadow mode instead of the layer.
            /// </summary>
            public bool LayerMoved;
            public Renderer Shadow; // клон, отбрасывающий тень на исходном слое
        }

        public bool Hidden { get; private set; }
        public bool Applied { get { return applied; } }
        public bool HasHeadlessBody { get { return headless != null; } }
        public int HiddenRendererCount { get { return entries.Count; } }
        public bool UsingLayer { get { return LayerIndex >= 0; } }

        public void SetHidden(bool hide)
        {
            // Hiding only sets the flag, and the next LateUpdate applies it. Unhiding restores at
            // once.
            Hidden = hide;
            if (!hide && applied) Restore();
        }

        // все головные рендереры спрятаны: перенесены на слой или переведены в ShadowsOnly
        public bool AllHeadRenderersHidden()
        {
            // Returns false before Apply or when nothing was found to hide, so an empty result
            // does not count as hidden. Destroyed originals are skipped.
            if (!applied || entries.Count == 0) return false;
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                if (e.Original == null) continue;
                bool hiddenByLayer = e.LayerMoved && e.Original.gameObject.layer == LayerIndex;
                bool hiddenByShadowOnly = !e.LayerMoved && e.Original.shadowCastingMode == ShadowCastingMode.ShadowsOnly;
                if (!hiddenByLayer && !hiddenByShadowOnly) return false;
            }
            return true;
        }

        // ничего не применено: ни одного рендерера на слое первого лица и ни одного _FPShadow/_FPHeadless-клона
        public bool FullyRestored()
        {
            if (applied || headless != null) return false;
            int layer = LayerIndex;
            // true includes inactive children, so leftovers on disabled objects are found too.
            GetComponentsInChildren(true, scratch);
            for (int i = 0; i < scratch.Count; i++)
            {
                var r = scratch[i];
                if (r == null) continue;
                // A child still on the first-person layer means some renderer was never moved
                // back.
                if (layer >= 0 && r.gameObject.layer == layer) return false;
                if (IsClone(r)) return false;
            }
            return true;
        }

        void OnDisable()
        {
            // Restore can be called repeatedly: with entries empty it only destroys a remaining
            // headless clone and resets the fields.
            Restore();
        }

        void OnDestroy()
        {
            Restore();
        }

        void LateUpdate()
        {
            if (!Hidden) return;
            if (view == null) view = GetComponent<ModularAvatarView>();
            // A modular avatar whose view component is not found yet is left alone this frame.
            if (view == null && ModularAvatarView.IsModular(gameObject)) return;
            // Waits until the view reports a key, so Apply never records a partially built avatar.
            if (view != null && view.AppliedKey == null) return;

            // пересборка: сменился ключ аватара, меш тела или число головных рендереров (проверка раз в 0.5 с)
            bool restore = !applied;
            if (!restore && view != null && view.AppliedKey != appliedKey) restore = true;
            // The body's mesh was swapped after the headless clone was built from headlessSource,
            // so the clone is out of date.
            if (!restore && body != null && body.sharedMesh != headlessSource && headless != null) restore = true;
            if (!restore && Time.unscaledTime >= nextCheck)
            {
                nextCheck = Time.unscaledTime + 0.5f;
                // Hidden originals stay enabled, because layer, ShadowsOnly and forceRenderingOff
                // do not touch enabled, so the count stays stable. For example, 3 at Apply and 4
                // now, after an accessory is added, triggers a rebuild.
                if (CountCandidates() != appliedCount) restore = true;
            }
            if (restore)
            {
                // Restore must come first, so that Apply records the true original layers and
                // shadow modes rather than the already-hidden ones.
                Restore();
                Apply();
            }
            Sync();
        }

        /// <summary>
        /// "Base_Body_FPHeadless" also starts with "Base_Body", so callers test IsClone before
        /// IsBody or IsHead.
        /// </summary>
        static bool IsClone(Renderer r) { string nm = r.name; return nm.EndsWith(ShadowSuffix) || nm.EndsWith(HeadlessSuffix); }
        static bool IsBody(Renderer r) { return r.name.StartsWith("Base_Body"); }
        bool IsHead(Renderer r)
        {
            // Without a view every renderer counts as a head renderer. Apply then never sets body,
            // so no headless clone is made.
            if (view == null) return true; // не модульный аватар — скрываем всё
            string nm = r.name;
            // The body counts as a head renderer, so it is hidden whole and replaced by the
            // headless clone. Contains matches anywhere in the name.
            return IsBody(r) || nm.StartsWith("Hair_") || nm.StartsWith("Face_") || nm.StartsWith("Acc_")
                || nm.Contains("Head") || nm.Contains("Hat") || nm.Contains("Glasses") || nm.Contains("Beanie");
        }

        // число включённых головных рендереров (без клонов)
        int CountCandidates()
        {
            // false returns only active children, matching what Apply scans.
            GetComponentsInChildren(false, scratch);
            int n = 0;
            for (int i = 0; i < scratch.Count; i++)
            {
                var r = scratch[i];
                if (r == null || IsClone(r)) continue;
                if (!r.enabled || !IsHead(r)) continue;
                n++;
            }
            return n;
        }

        void Apply()
        {
            applied = true;
            appliedKey = view != null ? view.AppliedKey : null;
            int layer = LayerIndex;
            if (layer < 0 && !warnedNoLayer)
            {
                warnedNoLayer = true;
                Debug.LogWarning("[Cozy] нет слоя «LocalFirstPerson» (запустите RalteVio/Setup First Person Layer) — голова в виде от первого лица скрыта через ShadowsOnly, в зеркале её тоже не будет");
            }
            // Cleared so body only ever refers to a renderer found in this pass.
            body = null;
            GetComponentsInChildren(false, scratch);
            int count = 0;
            for (int i = 0; i < scratch.Count; i++)
            {
                Renderer r = scratch[i];
                if (r == null || IsClone(r) || !r.enabled) continue;
                if (!IsHead(r)) continue;
                count++;
                // The state is captured before any change, because Restore relies on these values.
                Entry e = new Entry { Original = r, OriginalLayer = r.gameObject.layer, OriginalShadows = r.shadowCastingMode };
                if (layer >= 0)
                {
                    // оригинал уходит на отдельный слой, тень отбрасывает клон на исходном слое
                    e.LayerMoved = true;
                    r.gameObject.layer = layer;
                    // An original that never cast shadows needs no shadow clone.
                    if (e.OriginalShadows != ShadowCastingMode.Off)
                    {
                        // The shadow-only clone keeps the original layer, so the shadow still
                        // comes from that layer while the original sits on the first-person layer.
                        e.Shadow = MakeClone(r, ShadowSuffix, e.OriginalLayer, ShadowCastingMode.ShadowsOnly, null);
                    }
                }
                else if (e.OriginalShadows != ShadowCastingMode.Off)
                {
                    // Without the layer, ShadowsOnly keeps the shadow but hides the surface for
                    // every camera, which is why the warning mentions the mirror.
                    r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                }
                else
                {
                    // Only this branch sets forceRenderingOff, and Restore clears it under the
                    // same condition.
                    r.forceRenderingOff = true; // ни слоя, ни тени — просто не рисовать
                }
                entries.Add(e);
                if (view != null && IsBody(r) && r is SkinnedMeshRenderer sk) body = sk;
            }
            appliedCount = count;
            // тело спрятано вместе с головой — вместо него в кадре клон тела с вырезанными головой и шеей
            if (body != null)
            {
                // Recorded before stripping, so LateUpdate can compare body.sharedMesh against it.
                headlessSource = body.sharedMesh;
                Mesh stripped = ModularAvatarView.WithoutRegions(body.sharedMesh, HiddenRegions);
                // A null result, or the same mesh returned, is treated as a failed strip, and only
                // a one-time warning follows.
                if (stripped != null && stripped != body.sharedMesh)
                {
                    // With the layer, the body's object has already been moved, so its original
                    // layer comes from its entry. Without the layer, its layer was never changed.
                    int origLayer = layer >= 0 ? EntryFor(body).OriginalLayer : body.gameObject.layer;
                    // The clone casts no shadow because the body's own shadow already comes from
                    // its shadow clone or its ShadowsOnly mode.
                    headless = (SkinnedMeshRenderer)MakeClone(body, HeadlessSuffix, origLayer, ShadowCastingMode.Off, stripped);
                }
                else if (!warnedHeadless)
                {
                    warnedHeadless = true;
                    Debug.LogWarning("[Cozy] first-person: не удалось вырезать голову из " + body.name + " — тело в кадре не видно (нет цвета вершин / Read/Write)");
                }
            }
            // Zero forces the following Sync to copy the property block immediately.
            nextBlockSync = 0;
            Sync();
            Debug.Log("[Cozy] first-person body: hidden renderers=" + entries.Count + " layer=" + layer + " headless=" + (headless != null));
        }

        Entry EntryFor(Renderer r)
        {
            for (int i = 0; i < entries.Count; i++) if (entries[i].Original == r) return entries[i];
            // If r has no entry, a fallback carrying r's current layer is returned.
            return new Entry { OriginalLayer = r.gameObject.layer };
        }

        void Restore()
        {
            for (int i = 0; i < entries.Count; i++)
            {
                Entry e = entries[i];
                // Shadow clones are destroyed even when their original is gone.
                if (e.Shadow != null) Object.Destroy(e.Shadow.gameObject);
                if (e.Original == null) continue;
                if (e.LayerMoved) e.Original.gameObject.layer = e.OriginalLayer;
                else
                {
                    e.Original.shadowCastingMode = e.OriginalShadows;
                    // forceRenderingOff was set only when the original shadows were Off, so it is
                    // cleared only in that case.
                    if (e.OriginalShadows == ShadowCastingMode.Off) e.Original.forceRenderingOff = false;
                }
            }
            entries.Clear();
            if (headless != null) Object.Destroy(headless.gameObject);
            headless = null;
            body = null;
            headlessSource = null;
            applied = false;
            appliedKey = null;
        }

        // клон рендерера рядом с оригиналом: те же материалы и кости, поэтому он двигается вместе с оригиналом
        Renderer MakeClone(Renderer source, string suffix, int layer, ShadowCastingMode shadows, Mesh meshOverride)
        {
            // The suffix in the name is what IsClone uses to recognise clones.
            GameObject go = new GameObject(source.name + suffix);
            go.layer = layer;
            Transform t = go.transform;
            Transform s = source.transform;
            // The clone takes the same parent and local transform, and a skinned clone shares the
            // same bones, so it deforms together with the original.
            t.SetParent(s.parent, false);
            t.localPosition = s.localPosition;
            t.localRotation = s.localRotation;
            t.localScale = s.localScale;
            Renderer clone;
            if (source is SkinnedMeshRenderer src)
            {
                var sk = go.AddComponent<SkinnedMeshRenderer>();
                sk.sharedMesh = meshOverride != null ? meshOverride : src.sharedMesh;
                sk.rootBone = src.rootBone;
                sk.bones = src.bones;
                sk.quality = src.quality;
                sk.updateWhenOffscreen = src.updateWhenOffscreen;
                // Copying localBounds keeps culling of the clone matched to the original.
                sk.localBounds = src.localBounds;
                clone = sk;
            }
            else
            {
                MeshFilter mf = source.GetComponent<MeshFilter>();
                var mfc = go.AddComponent<MeshFilter>();
                // For a non-skinned source the mesh comes from its MeshFilter, or null if it has
                // none.
                mfc.sharedMesh = meshOverride != null ? meshOverride : (mf != null ? mf.sharedMesh : null);
                clone = go.AddComponent<MeshRenderer>();
            }
            clone.sharedMaterials = source.sharedMaterials;
            clone.shadowCastingMode = shadows;
            clone.receiveShadows = source.receiveShadows;
            clone.lightProbeUsage = source.lightProbeUsage;
            clone.reflectionProbeUsage = source.reflectionProbeUsage;
            clone.renderingLayerMask = source.renderingLayerMask;
            return clone;
        }

        // морфы оригиналов копируются в клоны каждый кадр, блок свойств тела — раз в 0.25 с
        void Sync()
        {
            // Unscaled time keeps the 0.25 s timer running even when timeScale is 0.
            bool syncBlock = Time.unscaledTime >= nextBlockSync;
            if (syncBlock) nextBlockSync = Time.unscaledTime + 0.25f;
            for (int i = 0; i < entries.Count; i++)
            {
                Entry e = entries[i];
                if (e.Original == null || e.Shadow == null) continue;
                // For non-skinned renderers the casts yield null and CopyBlendShapes returns
                // without doing anything.
                CopyBlendShapes(e.Original as SkinnedMeshRenderer, e.Shadow as SkinnedMeshRenderer);
            }
            if (body != null && headless != null)
            {
                CopyBlendShapes(body, headless);
                if (syncBlock)
                {
                    // The block is created lazily and then reused on every sync.
                    if (block == null) block = new MaterialPropertyBlock();
                    body.GetPropertyBlock(block);
                    headless.SetPropertyBlock(block);
                }
            }
        }

        static void CopyBlendShapes(SkinnedMeshRenderer from, SkinnedMeshRenderer to)
        {
            if (from == null || to == null || from.sharedMesh == null || to.sharedMesh == null) return;
            // Using the smaller count keeps indices in range when the two meshes have different
            // numbers of blend shapes.
            int n = Mathf.Min(from.sharedMesh.blendShapeCount, to.sharedMesh.blendShapeCount);
            for (int i = 0; i < n; i++)
            {
                float v = from.GetBlendShapeWeight(i);
                // Only weights that differ are written.
                if (to.GetBlendShapeWeight(i) != v) to.SetBlendShapeWeight(i, v);
            }
        }
    }
}
