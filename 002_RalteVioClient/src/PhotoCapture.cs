/*
 * Renders a camera at a scaled resolution into raw RGBA bytes on the calling thread, then encodes
 * a framed PNG and a block-averaged thumbnail on a pool thread. The save step reports failures in
 * its result object instead of throwing. The byte array from Render is what SaveAsync consumes,
 * after PhotoFrames.Apply has worked on it. Other helpers rebuild thumbnail textures from raw
 * bytes, from a saved photo, or from a cached thumbnail file. PhotoEffects owns a separate global
 * post-processing Volume: Create builds it once, Begin records the main exposure, Apply rewrites
 * its overrides from the public settings, and SetEnabled shows or hides it.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace RalteVio.Client
{
    /// <summary>Захват фото: кадр камеры высокого разрешения + PNG и миниатюра на диск (в фоне).</summary>
    public static class PhotoCapture
    {
        /// <summary>
        /// Thumbnails are at most this wide; their height follows the photo's aspect ratio.
        /// </summary>
        public const int ThumbWidth = 240;
        public const int MaxSide = 8192;

        /// <summary>
        /// Clamps the scale, multiplies the screen size, and shrinks both sides by one shared
        /// factor if either exceeds the cap. For example, 2560x1440 at scale 4 gives 10240x5760;
        /// with a cap of 8192, k is 0.8, so the result is about 8192x4608 with the aspect ratio
        /// kept.
        /// </summary>
        public static void TargetSize(int sw, int sh, int scale, out int w, out int h)
        {
            // Any scale outside 1..4 is clamped, so 0 or a negative value behaves as 1.
            scale = Mathf.Clamp(scale, 1, 4);
            w = Mathf.Max(16, sw * scale);
            h = Mathf.Max(16, sh * scale);
            // The cap is the device's texture limit, but never below 1024 and never above MaxSide.
            int cap = Mathf.Min(MaxSide, Mathf.Max(1024, SystemInfo.maxTextureSize));
            if (w > cap || h > cap)
            {
                // The smaller ratio is used so that both sides fit. Flooring keeps them at or
                // under the cap, apart from the 16-pixel minimum.
                float k = Mathf.Min((float)cap / w, (float)cap / h);
                w = Mathf.Max(16, Mathf.FloorToInt(w * k));
                h = Mathf.Max(16, Mathf.FloorToInt(h * k));
            }
        }

        /// <summary>Рендерит кадр камеры в RGBA32.</summary>
        public static bool Render(Camera cam, int scale, out byte[] rgba, out int w, out int h, out string error)
        {
            // Outputs are set first so that every return path, including the catch, leaves them
            // defined.
            rgba = null; error = null;
            TargetSize(cam.pixelWidth, cam.pixelHeight, scale, out w, out h);
            RenderTexture rt = null; Texture2D tex = null;
            // The camera target and the active render texture are saved here and restored in
            // finally, even if rendering throws.
            var savedTarget = cam.targetTexture;
            var savedActive = RenderTexture.active;
            try
            {
                // The target is sRGB 8-bit RGBA with a 24-bit depth buffer and no MSAA.
                var desc = new RenderTextureDescriptor(w, h, RenderTextureFormat.ARGB32, 24)
                { sRGB = true, msaaSamples = 1 };
                rt = RenderTexture.GetTemporary(desc);
                RenderTo(cam, rt);
                // ReadPixels reads from RenderTexture.active, so the target must be made active
                // before the read.
                RenderTexture.active = rt;
                tex = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                tex.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                rgba = tex.GetRawTextureData();
                // Success requires at least four bytes per pixel, matching the RGBA32 layout that
                // Save and Downscale index into.
                return rgba != null && rgba.Length >= w * h * 4;
            }
            catch (Exception e) { error = e.Message; return false; }
            finally
            {
                cam.targetTexture = savedTarget;
                RenderTexture.active = savedActive;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
                // The temporary texture is destroyed on every path; only the byte array leaves
                // this method.
                if (tex != null) UnityEngine.Object.Destroy(tex);
            }
        }

        /// <summary>Рендер в цель: StandardRequest, если пайплайн его поддерживает, иначе camera.Render.</summary>
        private static void RenderTo(Camera cam, RenderTexture rt)
        {
            // The request asks the active pipeline to render this camera straight into rt.
            var req = new UnityEngine.Rendering.RenderPipeline.StandardRequest { destination = rt };
            // Pipelines that reject the request fall back to a direct Camera.Render.
            if (UnityEngine.Rendering.RenderPipeline.SupportsRenderRequest(cam, req))
                UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(cam, req);
            else
            {
                // The camera's own target is swapped out only for this one render and restored in
                // finally.
                var keep = cam.targetTexture;
                try { cam.targetTexture = rt; cam.Render(); }
                finally { cam.targetTexture = keep; }
            }
        }

        /// <summary>Фон: PNG (кадр из рамки зашит в пиксели) и миниатюра. Исключения — в результат.</summary>
        public static Task<PhotoSaveResult> SaveAsync(byte[] rgba, int w, int h, PhotoFrame frame,
                                                      string path, string thumbPath)
            => Task.Run(() => Save(rgba, w, h, frame, path, thumbPath));

        /// <summary>
        /// Runs on a pool thread. The same rgba array goes through PhotoFrames.Apply, PNG encoding
        /// and downscaling, so the caller should not reuse it until the task finishes.
        /// </summary>
        private static PhotoSaveResult Save(byte[] rgba, int w, int h, PhotoFrame frame,
                                            string path, string thumbPath)
        {
            // Path and size are filled in first, so a failed result still says which photo it was
            // for.
            var r = new PhotoSaveResult { Path = path, Width = w, Height = h };
            try
            {
                PhotoFrames.Apply(rgba, w, h, frame);
                byte[] png = ImageConversion.EncodeArrayToPNG(rgba, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm,
                                                              (uint)w, (uint)h);
                // An empty encode is reported as an error, and no file is written.
                if (png == null || png.Length == 0) { r.Error = "PNG не закодирован"; return r; }
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                System.IO.File.WriteAllBytes(path, png);
                // Bytes is set only after the file write has succeeded.
                r.Bytes = png.Length;
                // For 3840x2160, tw is 240 and th is round(240*2160/3840) = 135. Photos narrower
                // than 240 keep their own width.
                int tw = Mathf.Min(ThumbWidth, w), th = Mathf.Max(1, Mathf.RoundToInt(tw * (float)h / w));
                r.Thumb = Downscale(rgba, w, h, tw, th);
                r.ThumbWidth = tw; r.ThumbHeight = th;
                // The thumbnail file is optional and its errors are swallowed. A failed write
                // leaves the photo result successful, and r.Thumb still holds the pixels.
                if (!string.IsNullOrEmpty(thumbPath))
                    try
                    {
                        byte[] tp = ImageConversion.EncodeArrayToPNG(r.Thumb, UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm, (uint)tw, (uint)th);
                        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(thumbPath));
                        System.IO.File.WriteAllBytes(thumbPath, tp);
                    }
                    catch (Exception) { }
            }
            catch (Exception e) { r.Error = e.Message; }
            return r;
        }

        /// <summary>Даунскейл RGBA усреднением блоков (гладко для миниатюры, без GPU).</summary>
        public static byte[] Downscale(byte[] src, int w, int h, int tw, int th)
        {
            // Each output pixel averages a source block from x0..x1 and y0..y1. The Math.Max calls
            // keep every block at least one pixel wide, so n is never zero.
            var dst = new byte[tw * th * 4];
            for (int y = 0; y < th; y++)
            {
                int y0 = y * h / th, y1 = Math.Max(y0 + 1, (y + 1) * h / th);
                for (int x = 0; x < tw; x++)
                {
                    int x0 = x * w / tw, x1 = Math.Max(x0 + 1, (x + 1) * w / tw);
                    // Blocks are sampled with a stride of a quarter of the block size, giving
                    // about four to five samples per axis. A 3840-to-240 block is 16 wide, so
                    // columns x0, x0+4, x0+8 and x0+12 are read.
                    int sy = Math.Max(1, (y1 - y0) / 4), sx = Math.Max(1, (x1 - x0) / 4);
                    long r = 0, g = 0, b = 0, n = 0;
                    for (int yy = y0; yy < y1; yy += sy)
                        for (int xx = x0; xx < x1; xx += sx)
                        {
                            int i = (yy * w + xx) * 4;
                            r += src[i]; g += src[i + 1]; b += src[i + 2]; n++;
                        }
                    int o = (y * tw + x) * 4;
                    // Source alpha is ignored, and every thumbnail pixel is written fully opaque.
                    dst[o] = (byte)(r / n); dst[o + 1] = (byte)(g / n); dst[o + 2] = (byte)(b / n); dst[o + 3] = 255;
                }
            }
            return dst;
        }

        /// <summary>Миниатюра из файла фото: декод PNG, уменьшение блитом. Пишет файл миниатюры.</summary>
        public static Texture2D MakeThumbFromFile(string photoPath, string thumbPath)
        {
            // The active render texture is saved so it can be restored in finally after the blit
            // and read.
            Texture2D full = null; RenderTexture tmp = null; var prev = RenderTexture.active;
            try
            {
                byte[] data = System.IO.File.ReadAllBytes(photoPath);
                // A 2x2 placeholder is created; LoadImage resizes it to the decoded image.
                full = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(full, data, false)) return null;
                int tw = Mathf.Min(ThumbWidth, full.width), th = Mathf.Max(1, Mathf.RoundToInt(tw * (float)full.height / full.width));
                // A temporary sRGB target at thumbnail size lets Graphics.Blit do the scaling on
                // the GPU.
                tmp = RenderTexture.GetTemporary(tw, th, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(full, tmp);
                RenderTexture.active = tmp;
                var t = new Texture2D(tw, th, TextureFormat.RGBA32, false);
                t.ReadPixels(new Rect(0, 0, tw, th), 0, 0, false);
                t.Apply(false);
                // A failed thumbnail write is ignored, and the texture is still returned.
                try
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(thumbPath));
                    System.IO.File.WriteAllBytes(thumbPath, t.EncodeToPNG());
                }
                catch (Exception) { }
                // The caller owns the returned texture; only the full-size texture and the
                // temporary target are released here.
                return t;
            }
            catch (Exception e) { Debug.LogWarning($"[Cozy] photo: миниатюра {photoPath}: {e.Message}"); return null; }
            finally
            {
                RenderTexture.active = prev;
                if (tmp != null) RenderTexture.ReleaseTemporary(tmp);
                if (full != null) UnityEngine.Object.Destroy(full);
            }
        }

        /// <summary>Сырые RGBA миниатюрки → Texture2D (результат фонового захвата).</summary>
        public static Texture2D TextureFromRaw(byte[] rgba, int w, int h)
        {
            // The method expects w*h*4 RGBA bytes, such as PhotoSaveResult.Thumb with its
            // ThumbWidth and ThumbHeight.
            if (rgba == null || w <= 0 || h <= 0) return null;
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.LoadRawTextureData(rgba);
            t.Apply(false);
            return t;
        }

        /// <summary>Прочитать кэшированную миниатюру с диска; null если её нет или она не читается.</summary>
        public static Texture2D LoadThumb(string thumbPath)
        {
            try
            {
                // A missing file returns null without throwing.
                if (!System.IO.File.Exists(thumbPath)) return null;
                var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (ImageConversion.LoadImage(t, System.IO.File.ReadAllBytes(thumbPath), false)) return t;
                // If decoding fails, the placeholder texture is destroyed so it does not leak.
                UnityEngine.Object.Destroy(t);
            }
            catch (Exception) { }
            return null;
        }
    }

    /// <summary>Постобработка фоторежима: отдельный глобальный Volume поверх основного пост-процесса.</summary>
    public sealed class PhotoEffects
    {
        /// <summary>
        /// The high priority lets this volume win over lower-priority volumes for any parameter it
        /// overrides.
        /// </summary>
        public const float VolumePriority = 1000f;
        public static readonly string[] FilterLabels = { "Нет", "Тёплый", "Плёнка", "Ч-Б", "Сепия" };
        public const float FocalLength = 85f;
        public static readonly string[] FocusLabels = { "Выкл", "Центр", "По клику" };

        public PhotoFilter Filter;
        /// <summary>
        /// Exposure is applied as baseExposure plus this value, so the main exposure is shifted
        /// rather than replaced.
        /// </summary>
        public float Exposure;                       // EV-сдвиг поверх основного (0 = без)
        public float Vignette;                       // 0..1 доп. виньетка
        public PhotoFocus Focus;
        /// <summary>
        /// Blur is mapped in Apply to an aperture from f/11 at 0 down to f/1.4 at 1.
        /// </summary>
        public float Blur = 0.6f;                    // 0..1 → апертура DOF
        public float FocusDistance = 3f;             // м

        private GameObject go;
        private Volume volume;
        private VolumeProfile profile;
        private UnityEngine.Rendering.Universal.ColorAdjustments color;
        private UnityEngine.Rendering.Universal.WhiteBalance white;
        private UnityEngine.Rendering.Universal.ChannelMixer mixer;
        private UnityEngine.Rendering.Universal.FilmGrain grain;
        private UnityEngine.Rendering.Universal.Vignette vignette;
        private UnityEngine.Rendering.Universal.DepthOfField dof;
        /// <summary>
        /// This value is captured by Begin from the main post-processing stack.
        /// </summary>
        private float baseExposure;

        public bool Created => volume != null;
        /// <summary>
        /// The thresholds match those in Apply. Blur alone does not count, because it only matters
        /// when Focus is on.
        /// </summary>
        public bool AnyActive => Filter != PhotoFilter.None || Mathf.Abs(Exposure) > 0.01f ||
                                 Vignette > 0.005f || Focus != PhotoFocus.Off;

        /// <summary>
        /// Create does nothing on a second call. It builds a hidden, scene-persistent global volume
        /// whose profile holds all six components with every override off.
        /// </summary>
        public void Create()
        {
            if (volume != null) return;
            go = new GameObject("PhotoModeVolume");
            go.layer = 0; // Default
            // The object survives scene loads and must be removed with Dispose.
            UnityEngine.Object.DontDestroyOnLoad(go);
            volume = go.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = VolumePriority;
            volume.weight = 1f;
            profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.name = "PhotoModeProfile";
            volume.sharedProfile = profile;

            // Passing false adds each component with all of its parameters left unoverridden, so
            // nothing changes until Apply runs.
            color = profile.Add<UnityEngine.Rendering.Universal.ColorAdjustments>(false);
            white = profile.Add<UnityEngine.Rendering.Universal.WhiteBalance>(false);
            mixer = profile.Add<UnityEngine.Rendering.Universal.ChannelMixer>(false);
            grain = profile.Add<UnityEngine.Rendering.Universal.FilmGrain>(false);
            vignette = profile.Add<UnityEngine.Rendering.Universal.Vignette>(false);
            dof = profile.Add<UnityEngine.Rendering.Universal.DepthOfField>(false);
            // The volume stays inactive until SetEnabled(true) is called.
            go.SetActive(false);
        }

        /// <summary>
        /// The profile and its components were created in code rather than loaded as assets, so
        /// they are destroyed explicitly. Nulling volume makes Created false, which lets Create run
        /// again.
        /// </summary>
        public void Dispose()
        {
            if (go != null) UnityEngine.Object.Destroy(go);
            if (profile != null)
            {
                foreach (var c in profile.components)
                    if (c != null) UnityEngine.Object.Destroy(c);
                UnityEngine.Object.Destroy(profile);
            }
            go = null; volume = null; profile = null;
        }

        /// <summary>Вызывать при входе: запоминает базовую экспозицию основного пост-процесса.</summary>
        public void Begin()
        {
            // Without a stack, or without an exposure override, the base exposure is zero.
            baseExposure = 0f;
            var stack = UnityEngine.Rendering.VolumeManager.instance != null ? UnityEngine.Rendering.VolumeManager.instance.stack : null;
            if (stack != null)
            {
                var ca = stack.GetComponent<UnityEngine.Rendering.Universal.ColorAdjustments>();
                if (ca != null && ca.postExposure.overrideState) baseExposure = ca.postExposure.value;
            }
        }

        public void SetEnabled(bool on)
        {
            // The call does nothing before Create, and it only toggles the object when the state
            // actually changes.
            if (go != null && go.activeSelf != on) go.SetActive(on);
        }

        /// <summary>Применить текущие настройки в профиль. Каждый вызов начинает с чистого слоя.</summary>
        public void Apply()
        {
            // Calls made before Create are ignored.
            if (profile == null) return;
            // All overrides are cleared first, so settings from a previously chosen filter never
            // carry over.
            Reset();
            switch (Filter)
            {
                case PhotoFilter.Warm:
                    white.temperature.Override(24f); white.tint.Override(4f);
                    color.colorFilter.Override(new Color(1f, 0.96f, 0.9f)); color.saturation.Override(8f);
                    break;
                case PhotoFilter.Film:
                    white.temperature.Override(10f); color.contrast.Override(14f); color.saturation.Override(-22f);
                    color.colorFilter.Override(new Color(1f, 0.97f, 0.92f));
                    grain.type.Override(UnityEngine.Rendering.Universal.FilmGrainLookup.Medium3);
                    grain.intensity.Override(0.45f); grain.response.Override(0.8f);
                    break;
                case PhotoFilter.Mono:
                    color.saturation.Override(-100f); color.contrast.Override(18f);
                    break;
                case PhotoFilter.Sepia:
                    // Each output channel mixes all three inputs. The rows get weaker from red to
                    // blue output, which pulls the image toward a warm single tone.
                    mixer.redOutRedIn.Override(39.3f); mixer.redOutGreenIn.Override(76.9f); mixer.redOutBlueIn.Override(18.9f);
                    mixer.greenOutRedIn.Override(34.9f); mixer.greenOutGreenIn.Override(68.6f); mixer.greenOutBlueIn.Override(16.8f);
                    mixer.blueOutRedIn.Override(27.2f); mixer.blueOutGreenIn.Override(53.4f); mixer.blueOutBlueIn.Override(13.1f);
                    color.contrast.Override(6f);
                    grain.type.Override(UnityEngine.Rendering.Universal.FilmGrainLookup.Thin1); grain.intensity.Override(0.18f);
                    break;
            }
            // Because postExposure is an absolute value, the base is added back. A base of 0.5
            // with Exposure -1 gives -0.5.
            if (Mathf.Abs(Exposure) > 0.01f) color.postExposure.Override(baseExposure + Exposure);
            // The Film filter enforces a vignette of at least 0.22; a larger user value wins.
            float vig = Mathf.Max(Vignette, Filter == PhotoFilter.Film ? 0.22f : 0f);
            if (vig > 0.005f)
            {
                vignette.intensity.Override(Mathf.Clamp01(vig));
                vignette.smoothness.Override(0.45f);
                vignette.color.Override(Color.black);
                vignette.rounded.Override(false);
            }
            if (Focus != PhotoFocus.Off)
            {
                dof.mode.Override(UnityEngine.Rendering.Universal.DepthOfFieldMode.Bokeh);
                // Focus distance is floored at 0.1 m.
                dof.focusDistance.Override(Mathf.Max(0.1f, FocusDistance));
                dof.focalLength.Override(FocalLength);
                // Lerp runs from 11 toward 1.4. The default Blur of 0.6 gives 11 - 9.6*0.6 = 5.24.
                dof.aperture.Override(Mathf.Lerp(11f, 1.4f, Mathf.Clamp01(Blur)));
                dof.bladeCount.Override(6);
            }
        }

        /// <summary>
        /// Components are kept active, but with all overrides off they contribute nothing until
        /// Apply sets them.
        /// </summary>
        private void Reset()
        {
            SetAll(color, false); SetAll(white, false); SetAll(mixer, false);
            SetAll(grain, false); SetAll(vignette, false); SetAll(dof, false);
        }

        private static void SetAll(UnityEngine.Rendering.VolumeComponent c, bool state)
        {
            // Null components are skipped, which covers calls made before Create.
            if (c == null) return;
            c.active = true;
            c.SetAllOverridesTo(state);
        }
    }
}
