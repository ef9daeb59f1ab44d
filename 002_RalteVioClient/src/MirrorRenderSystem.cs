/*
 * Draws planar mirror reflections at runtime from one persistent host object, created after scene
 * load unless the process is headless. Each LateUpdate it first attaches missing MirrorSurface
 * components to newly placed furniture, at most once a second. It then keeps only the mirrors that
 * face the main camera, lie within MaxDistance and intersect its frustum. These are sorted nearest
 * first and up to MaxActive of them are rendered. Every render reuses one disabled reflection
 * camera placed at the main camera's position mirrored through the mirror plane, with an off-axis
 * projection spanning the mirror's edges, and submits a single-camera URP request into that
 * mirror's texture; skipped mirrors record a reason and drop or later release their texture.
 */
using System.Collections.Generic;
using RalteVio.Net;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace RalteVio.Client
{
    /// <summary>Рантайм-система зеркал: ищет <see cref="MirrorSurface"/> в сцене, выбирает те, что стоят
    /// перед камерой и в радиусе, и рисует их отражения отдельной камерой с off-axis проекцией по
    /// границам самого зеркала. Ближайшие зеркала рисуются первыми, их число зависит от качества.
    /// Включается настройками графики.</summary>
    [DefaultExecutionOrder(32000)]
    public sealed class MirrorRenderSystem : MonoBehaviour
    {
        /// <summary>
        /// Measured from the camera to the nearest point of the mirror renderer's bounds, not to
        /// its centre.
        /// </summary>
        public const float MaxDistance = 8f;
        /// <summary>
        /// Caps how far behind the mirror plane the reflection camera sees.
        /// </summary>
        public const float MaxReflectionDepth = 40f;
        /// <summary>
        /// This layer is added to the reflection culling mask, so the local first-person body can
        /// appear in mirrors even when the main camera's mask leaves it out.
        /// </summary>
        public const string LocalFirstPersonLayerName = "LocalFirstPerson";
        /// <summary>
        /// Resolution is the long side of the reflection texture; the short side is scaled by the
        /// mirror's aspect and never drops below 64.
        /// </summary>
        public const int ResolutionMedium = 512;
        public const int ResolutionHigh = 1024;

        /// <summary>
        /// Set only by Ensure and cleared in OnDestroy.
        /// </summary>
        static MirrorRenderSystem instance;
        Camera reflectionCamera;
        UniversalAdditionalCameraData cameraData;
        /// <summary>
        /// Reused every frame by CalculateFrustumPlanes, so no new array is allocated per frame.
        /// </summary>
        readonly Plane[] frustum = new Plane[6];
        readonly List<Candidate> candidates = new List<Candidate>();
        /// <summary>
        /// Furniture already passed to EnsureUnder, so each placed instance is checked only once.
        /// </summary>
        readonly HashSet<PlacedFurniture> scanned = new HashSet<PlacedFurniture>();
        float nextScan;
        /// <summary>
        /// Starts true so that the first frame without a camera clears any reflections already
        /// shown.
        /// </summary>
        bool wasEnabled = true;

        public static MirrorRenderSystem Instance => instance;

        /// <summary>Процесс без GPU-устройства (батчмод, нулевое графическое устройство) — рендер невозможен.</summary>
        public static bool IsHeadless
            => Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (!IsHeadless) Ensure();
        }

        public static void Ensure()
        {
            // Ensure is also reached from RenderNow, so a second call returns early, and it does
            // nothing outside play mode.
            if (instance != null || IsHeadless || !Application.isPlaying) return;
            var host = new GameObject("CozyMirrors");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<MirrorRenderSystem>();
        }

        /// <summary>
        /// False when there are no current settings, when mirrors are off, or at low quality.
        /// </summary>
        public static bool EnabledBySettings
            => GameSettings.Current is { Mirrors: true, Quality: not SettingsData.QualityLow };

        static bool High => GameSettings.Current is SettingsData { Quality: >= SettingsData.QualityHigh };

        public static int Resolution => High ? ResolutionHigh : ResolutionMedium;

        /// <summary>
        /// With high quality the two nearest candidates render and a third gets the reason "slot";
        /// otherwise only the nearest one renders.
        /// </summary>
        public static int MaxActive => High ? 2 : 1;

        // ── выбор зеркал ─────────────────────────────────────────────────────────────

        void LateUpdate()
        {
            // Scanning comes first so that mirrors added this frame are already in
            // MirrorSurface.All.
            ScanFurniture();

            var mirrors = MirrorSurface.All;
            if (mirrors.Count == 0) return;

            var enabled = EnabledBySettings;
            var cam = Camera.main;
            // This also bails out if Camera.main resolves to the reflection camera itself, which
            // would otherwise render into its own mirrors.
            if (!enabled || cam == null || cam == reflectionCamera)
            {
                // Выключено настройкой — освобождаем текстуры каждый кадр; нет камеры — снимаем
                // отражение один раз после того, как система была включена.
                if (wasEnabled || !enabled)
                    for (int i = 0; i < mirrors.Count; i++)
                    {
                        mirrors[i].LastSkipReason = enabled ? "nocamera" : "settings";
                        if (!enabled) mirrors[i].ReleaseTexture();
                        else mirrors[i].SetReflection(null);
                    }
                wasEnabled = enabled;
                return;
            }
            wasEnabled = true;
            var camPos = cam.transform.position;
            GeometryUtility.CalculateFrustumPlanes(cam, frustum);

            candidates.Clear();
            for (int i = 0; i < mirrors.Count; i++)
            {
                var m = mirrors[i];
                if (m == null || m.SurfaceRenderer == null || !m.SurfaceRenderer.enabled) continue;
                if (!m.TryGetFrame(out var frame)) continue;

                string reason = null;
                // Signed distance of the camera from the mirror plane along its normal; positive
                // means the camera is in front.
                var toCam = Vector3.Dot(camPos - frame.center, frame.normal);
                // Becomes zero when the camera is inside the renderer's bounds.
                var distance = Mathf.Sqrt(m.SurfaceRenderer.bounds.SqrDistance(camPos));
                // The checks run in order and the first failing one sets the reason.
                if (m.IsPreviewCopy) reason = "preview";                        // превью витрины — ни кадра, ни рендера
                else if (toCam < 0.02f) reason = "behind";
                else if (distance > MaxDistance) reason = "far";
                else if (!GeometryUtility.TestPlanesAABB(frustum, m.SurfaceRenderer.bounds)) reason = "offscreen";

                // Rejected mirrors are idled at once, which hides their reflection and eventually
                // releases their texture.
                if (reason != null) { Idle(m, reason); continue; }
                candidates.Add(new Candidate { mirror = m, frame = frame, distance = distance });
            }

            // Nearest first, so the slot limit and the per-frame refresh both go to the closest
            // mirror.
            candidates.Sort((a, b) => a.distance.CompareTo(b.distance));
            int max = MaxActive;
            for (int i = 0; i < candidates.Count; i++)
            {
                var c = candidates[i];
                var m = c.mirror;
                if (i >= max) { Idle(m, "slot"); continue; }

                // Ближайшее зеркало обновляется каждый кадр, остальные с готовым отражением —
                // раз в три кадра.
                if (i > 0 && m.ShowsReflection && Time.frameCount % 3 != 0)
                {
                    // Refreshing lastUsedTime keeps Idle's three-second release timer from firing
                    // on a mirror that is only being throttled; for example, on frame 301 (301 % 3
                    // = 1) the second mirror keeps its old image, and it is re-rendered on frame
                    // 303.
                    m.lastUsedTime = Time.unscaledTime;
                    continue;
                }
                if (!Render(m, c.frame, cam, out var skip)) Idle(m, skip);
            }
        }

        /// <summary>
        /// Hides the reflection at once but keeps the texture until more than three seconds of
        /// unscaled time have passed since the mirror was last used.
        /// </summary>
        static void Idle(MirrorSurface m, string reason)
        {
            m.LastSkipReason = reason;
            if (m.ShowsReflection) m.SetReflection(null);
            if (m.ReflectionTexture != null && Time.unscaledTime - m.lastUsedTime > 3f)
                m.ReleaseTexture();
        }

        /// <summary>
        /// Caches the frame from TryGetFrame so that Render does not query it a second time.
        /// </summary>
        struct Candidate
        {
            public MirrorSurface mirror;
            public MirrorSurface.Frame frame;
            public float distance;
        }

        /// <summary>Зеркала приходят с мебелью, поставленной в любой момент игры.
        /// Раз в секунду проверяем новые экземпляры мебели и добавляем им недостающие <see cref="MirrorSurface"/>.</summary>
        void ScanFurniture()
        {
            // Uses unscaled time, so scanning continues while the time scale is zero.
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + 1f;
            var items = PlacedFurniture.All;
            for (int i = 0; i < items.Count; i++)
            {
                var f = items[i];
                if (f == null || scanned.Contains(f)) continue;
                scanned.Add(f);
                var added = MirrorSurface.EnsureUnder(f.gameObject);
                if (added > 0) Debug.Log("[Cozy] mirror: +" + added + " MirrorSurface на " + f.CatalogIdText + " (страховка рантайма)");
            }
            // Pruning happens only after the set outgrows the live furniture count by more than
            // 64; with 10 items it runs once the set holds 75 entries. The null test uses Unity's
            // overloaded comparison, so destroyed furniture matches.
            if (scanned.Count > items.Count + 64) scanned.RemoveWhere(x => x == null);
        }

        // ── рендер ────────────────────────────────────────────────────────────────────

        /// <summary>Принудительный рендер для диагностики: обычные условия выбора не проверяются,
        /// причина отказа возвращается текстом.</summary>
        public static bool RenderNow(MirrorSurface m, out string reason)
        {
            // Skips the settings, distance, frustum and slot checks, but Render still rejects a
            // mirror seen from behind.
            reason = null;
            if (IsHeadless) { reason = "headless"; return false; }
            Ensure();
            var cam = Camera.main;
            if (cam == null) { reason = "nocamera"; return false; }
            if (m == null || !m.isActiveAndEnabled || !m.TryGetFrame(out var f)) { reason = "nosurface"; return false; }
            return instance.Render(m, f, cam, out reason);
        }

        /// <summary>
        /// Returns true only when a render request was submitted, and marks the mirror rendered in
        /// that case; on failure the reason is "behind", "unsupported" or "error".
        /// </summary>
        bool Render(MirrorSurface m, MirrorSurface.Frame f, Camera main, out string reason)
        {
            reason = null;
            var camPos = main.transform.position;
            var toCam = Vector3.Dot(camPos - f.center, f.normal);
            if (toCam < 0.02f) { reason = "behind"; return false; }
            EnsureCamera();
            var cam = reflectionCamera;

            // Зеркальная камера: отражаем позицию основной камеры в плоскости зеркала.
            var mirroredPos = camPos - 2f * toCam * f.normal;
            cam.transform.SetPositionAndRotation(
                mirroredPos,
                Quaternion.LookRotation(f.normal, f.up));

            // Off-axis: фрустум задаётся границами плоскости зеркала. Ближняя плоскость отсечения
            // лежит на самом зеркале, дальняя — не глубже MaxReflectionDepth за ним и не дальше
            // дальней плоскости основной камеры.
            var p = f.center - mirroredPos;
            // These are the offsets of the mirror centre from the reflection camera along the
            // frame's right and up axes; adding uMin/uMax and vMin/vMax turns them into the
            // mirror's edges at the near-plane distance.
            var pR = Vector3.Dot(p, f.right);
            var pU = Vector3.Dot(p, f.up);
            // The mirrored camera is exactly toCam behind the plane, so the near plane lies on the
            // mirror and geometry between the mirror and the reflection camera is clipped.
            var near = toCam;                                              // до плоскости зеркала
            // For example, with near = 1.5 and a main far plane of 100, far = max(2, min(100,
            // 41.5)) = 41.5; the outer Max keeps far at least 0.5 past near when the main far
            // plane is very short.
            var far = Mathf.Max(near + 0.5f,
                Mathf.Min(main.farClipPlane, near + MaxReflectionDepth));

            cam.nearClipPlane = near;
            cam.farClipPlane = far;
            // The view matrix is reset so it follows the transform set above; the culling matrix
            // is reset afterwards so that culling uses the new projection.
            cam.ResetWorldToCameraMatrix();
            cam.projectionMatrix = Matrix4x4.Frustum(
                pR + f.uMin, pR + f.uMax, pU + f.vMin, pU + f.vMax, near, far);
            cam.ResetCullingMatrix();

            // Copying the clear settings makes the reflected background match the main view.
            cam.clearFlags = main.clearFlags;
            cam.backgroundColor = main.backgroundColor;
            var mask = main.cullingMask;
            var firstPersonLayer = LayerMask.NameToLayer(LocalFirstPersonLayerName);
            if (firstPersonLayer >= 0) mask |= 1 << firstPersonLayer;
            var uiLayer = LayerMask.NameToLayer("UI");
            if (uiLayer >= 0) mask &= ~(1 << uiLayer);                    // интерфейс в отражение не попадает
            cam.cullingMask = mask;

            if (cameraData != null) cameraData.renderShadows = High;       // тени — только на высоком качестве
            int res = Resolution;
            // For example, at resolution 512 a 2 × 1 mirror gets 512 × 256, and a 0.5 × 1.5 mirror
            // (aspect ≈ 0.333) gets 171 × 512.
            var aspect = f.Width / f.Height;
            int w = aspect >= 1f ? res : Mathf.Max(64, Mathf.RoundToInt(res * aspect));
            int h = aspect >= 1f ? Mathf.Max(64, Mathf.RoundToInt(res / aspect)) : res;
            var tex = m.EnsureTexture(w, h);

            var mirrorRenderer = m.SurfaceRenderer;
            // The previous state is saved and restored in finally, even if the submit throws.
            var wasForcedOff = mirrorRenderer.forceRenderingOff;
            mirrorRenderer.forceRenderingOff = true;            // не рекурсируем в себя

            bool ok = false;
            try
            {
                var request = new UniversalRenderPipeline.SingleCameraRequest { destination = tex };
                if (RenderPipeline.SupportsRenderRequest(cam, request))
                {
                    RenderPipeline.SubmitRenderRequest(cam, request);
                    ok = true;
                }
                else reason = "unsupported";
            }
            catch (System.Exception e)
            {
                reason = "error";
                Debug.LogWarning("[Cozy] mirror render: " + e.Message);
            }
            finally
            {
                mirrorRenderer.forceRenderingOff = wasForcedOff;
            }
            // Only a successfully submitted request marks the mirror rendered.
            if (ok) m.MarkRendered();
            return ok;
        }

        /// <summary>
        /// Creates the reflection camera lazily, once, as a child of the host, so it is destroyed
        /// along with the host.
        /// </summary>
        void EnsureCamera()
        {
            if (reflectionCamera != null) return;
            var go = new GameObject("MirrorReflectionCamera");
            go.transform.SetParent(transform, false);
            go.tag = "Untagged";                                            // не Main Camera
            reflectionCamera = go.AddComponent<Camera>();
            reflectionCamera.enabled = false;                               // рисуем только по расписанию
            reflectionCamera.allowHDR = false;
            reflectionCamera.allowMSAA = false;
            reflectionCamera.allowDynamicResolution = false;
            reflectionCamera.useOcclusionCulling = false;
            reflectionCamera.usePhysicalProperties = false;
            reflectionCamera.depth = -100f;
            // The remaining settings turn off post-processing, antialiasing, the depth and color
            // textures, and shadows, which Render then re-enables on high quality.
            cameraData = reflectionCamera.GetUniversalAdditionalCameraData();
            if (cameraData != null)
            {
                cameraData.renderType = CameraRenderType.Base;
                cameraData.renderPostProcessing = false;
                cameraData.antialiasing = AntialiasingMode.None;
                cameraData.requiresDepthOption = CameraOverrideOption.Off;
                cameraData.requiresColorOption = CameraOverrideOption.Off;
                cameraData.stopNaN = false;
                cameraData.dithering = false;
                cameraData.renderShadows = false;
            }
        }

        void OnDestroy()
        {
            // The reflection camera is destroyed explicitly as well.
            if (instance == this) instance = null;
            if (reflectionCamera != null) Destroy(reflectionCamera.gameObject);
        }
    }
}
