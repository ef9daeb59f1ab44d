/*
 * Drives the interior's day-to-evening look from one phase value held by CozyTime. A phase-change
 * event or an apartment rebuild sets a dirty flag, and LateUpdate then applies the phase to the
 * sun light, the flat ambient and ambient probe, a copy of the procedural sky material, two global
 * URP volumes and the window views. When time is not client-driven, Update eases the phase toward
 * a machine-time target that it re-samples once a second. Each new apartment revision rebuilds the
 * window views, a shadow-only roof mesh, the glass shadow settings and one realtime reflection
 * probe per floor room. Probe re-renders are scheduled on phase or lamp-state changes and then run
 * one probe per step.
 */
using System.Collections.Generic;
using RalteVio.Net.Apartment;
using RalteVio.Net.Lighting;
using RalteVio.Shared;
using RalteVio.Shared.Apartment;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace RalteVio.Client
{
    // Дневной/вечерний вид интерьера: если временем не управляет клиент, фаза плавно идет
    // к машинному времени (TimeOfDayMath.MachineAutoPhase), солнце,
    // эмбиент/отражения, post-processing по фазе.
    //
    // Фаза: 0 = день, 0.5 = сумерки, 1 = вечер.
    // LateUpdate: при смене фазы пересчет света и веса вечернего URP-профиля,
    // затем пошаговый рендер проб отражений.
    public sealed class DayNightLighting : MonoBehaviour
    {
        /// <summary>
        /// Resources paths that SetupVolumes tries first; a missing asset falls back to a runtime
        /// profile from BuildProfile with the same FillProfile values.
        /// </summary>
        public const string DayProfileResource = "RalteVio/Lighting/Volume_Day";
        public const string EveningProfileResource = "RalteVio/Lighting/Volume_Evening";
        /// <summary>
        /// Name of the scene object that FindSun checks first, before RenderSettings.sun and then
        /// the brightest directional light.
        /// </summary>
        public const string SunName = "Key_Realtime";

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only by the owning instance, so a duplicate that
        /// destroys itself in Awake leaves it intact.
        /// </summary>
        public static DayNightLighting Instance { get; private set; }

        [Header("Солнце")]
        [Tooltip("Углы солнца (X — высота, Y — азимут) относительно фасада с окнами: Y = 0 — свет прямо в окна.")]
        public Vector3 daySunEuler = new Vector3(50f, -25f, 0f);

        /// <summary>
        /// Angles reached at sunsetPhase; ApplySun also lowers the elevation toward a 2-degree
        /// floor late in the arc and adds facadeYaw to the azimuth.
        /// </summary>
        public Vector3 duskSunEuler = new Vector3(12f, -62f, 0f);
        /// <summary>
        /// The sun colour is daySunColor at phase 0, goldenSunColor at 0.4 and duskSunColor at
        /// sunsetPhase, with linear blends between them.
        /// </summary>
        public Color daySunColor = new Color(1.0f, 0.94f, 0.84f);
        public Color goldenSunColor = new Color(1.0f, 0.74f, 0.46f);
        public Color duskSunColor = new Color(1.0f, 0.5f, 0.28f);
        /// <summary>
        /// Intensity goes from daySunIntensity at phase 0 to duskSunIntensity at 0.5, then linearly
        /// down to 0 at sunsetPhase.
        /// </summary>
        public float daySunIntensity = 1.6f;
        public float duskSunIntensity = 1.1f;
        /// <summary>
        /// Also the divisor for the sun arc; ApplySun clamps it to at least 0.05, so a zero value
        /// cannot divide by zero.
        /// </summary>
        [Tooltip("Фаза, на которой солнце зашло (выключено).")]
        public float sunsetPhase = 0.85f;

        [Header("Окружение")]
        public Color dayAmbient = new Color(0.6f, 0.58f, 0.56f);

        /// <summary>
        /// The ambient colour blends day to dusk over phase 0–0.5 and dusk to evening over 0.5–1.
        /// </summary>
        public Color duskAmbient = new Color(0.5f, 0.4f, 0.37f);
        public Color eveningAmbient = new Color(0.17f, 0.18f, 0.28f);
        /// <summary>
        /// Written to the sky copy's _Exposure through a smoothstep of the phase; used only when
        /// the original skybox shader is procedural.
        /// </summary>
        public float daySkyExposure = 1.25f;
        public float eveningSkyExposure = 0.16f;

        /// <summary>
        /// Read only when BuildProbes creates the probes, so a change takes effect at the next
        /// rebuild.
        /// </summary>
        [Header("Отражения")]
        public int probeResolution = 128;

        /// <summary>
        /// When false, BuildProbes creates no probes and UpdateProbes returns at once on the empty
        /// list.
        /// </summary>
        public bool reflectionProbes = true;

        public Light Sun => sun;
        public WindowViews Views => views;
        public RoomLightLayers Layers => layers;
        /// <summary>
        /// Stays at -1 until the first Apply.
        /// </summary>
        public float AppliedPhase => appliedPhase;
        /// <summary>
        /// Counts completed passes over the whole probe list, not single probe renders.
        /// </summary>
        public int ProbeRenders { get; private set; }
        public int ProbeCount => probes.Count;
        public bool HasRoof => roof != null;

        /// <summary>
        /// Owned probes, created under root; BuildProbes destroys them before each rebuild.
        /// </summary>
        private readonly List<ReflectionProbe> probes = new List<ReflectionProbe>();
        /// <summary>
        /// Scene probes that BuildProbes turned off; they are re-enabled on every rebuild and in
        /// OnDestroy.
        /// </summary>
        private readonly List<ReflectionProbe> disabledLegacyProbes = new List<ReflectionProbe>();

        private Light sun;
        private Transform root;
        private WindowViews views;
        private RoomLightLayers layers;
        private Volume dayVolume;
        private Volume eveningVolume;
        /// <summary>
        /// skyMaterial is a runtime copy of the skybox; originalSky is restored to RenderSettings
        /// in OnDestroy.
        /// </summary>
        private Material skyMaterial;
        private Material originalSky;
        private GameObject roof;
        private Mesh roofMesh;
        private Material roofMaterial;

        /// <summary>
        /// -1 marks "not applied yet"; probePhase at -1 makes the first phase comparison differ, so
        /// a pass is scheduled.
        /// </summary>
        private float appliedPhase = -1f;
        private float probePhase = -1f;
        /// <summary>
        /// Unscaled time at which the next probe pass starts; a negative value means nothing is
        /// scheduled.
        /// </summary>
        private float probeRenderAt = -1f;
        /// <summary>
        /// LightStateHash captured when the last pass started; a different value later signals
        /// changed lamps.
        /// </summary>
        private int probeLightHash;
        private float nextLightHashCheck;
        private bool dirty = true;
        /// <summary>
        /// -1 makes the first Update see a mismatch and build; OnSettingsChanged treats values of 0
        /// or more as "built at least once".
        /// </summary>
        private int builtRevision = -1;
        /// <summary>
        /// Far in the past, so the first lamp-change trigger passes the 4-second gap check.
        /// </summary>
        private float lastProbeRender = -999f;
        /// <summary>
        /// World yaw facing in through the main facade's windows, added to the sun azimuth so that
        /// Y = 0 shines into the windows.
        /// </summary>
        private float facadeYaw;
        /// <summary>
        /// Index of the next probe to render in the current pass; -1 means no pass is running.
        /// </summary>
        private int probeQueue = -1;
        private float nextProbeStep;
        private bool probesBuiltWithRealtime;
        /// <summary>
        /// -1 forces a machine-time sample on the first Update.
        /// </summary>
        private float machineTarget = -1f;
        private float nextMachineCheck;

        /// <summary>
        /// Returns the existing instance, or null when colliders-only mode or the "daynight" dev
        /// switch is active, and otherwise adds the component to host.
        /// </summary>
        public static DayNightLighting Ensure(GameObject host)
        {
            if (Instance != null)
            {
                return Instance;
            }

            if (ApartmentBuilder.CollidersOnly)
            {
                return null;
            }

            if (DevSwitches.Off("daynight"))
            {
                return null;
            }

            return host.AddComponent<DayNightLighting>();
        }

        void Awake()
        {
            // A second copy removes only itself, not its GameObject.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }

            Instance = this;
            // A separate scene-root container, not parented to host, holding views, layers,
            // volumes, roof, probes and any fallback sun; OnDestroy destroys it as a whole.
            root = new GameObject("DayNight").transform;
            views = root.gameObject.AddComponent<WindowViews>();
            layers = root.gameObject.AddComponent<RoomLightLayers>();
            layers.SetExcludeRoot(root);
            if (GetComponent<TimeOfDayMenu>() == null)
            {
                gameObject.AddComponent<TimeOfDayMenu>();
            }

            // Any phase change only marks the lighting dirty; the work happens once per frame in
            // LateUpdate.
            CozyTime.Changed += OnPhaseChanged;
        }

        void OnDestroy()
        {
            CozyTime.Changed -= OnPhaseChanged;
            // These removals run before the ownership check; removing a handler that was never
            // added does nothing, so a duplicate destroyed in Awake passes through.
            GameSettings.Changed -= EnablePostProcessing;
            GameSettings.Changed -= OnSettingsChanged;
            if (Instance != this)
            {
                return;
            }

            Instance = null;
            if (originalSky != null)
            {
                RenderSettings.skybox = originalSky;
            }

            if (skyMaterial != null)
            {
                Destroy(skyMaterial);
            }

            // Hands the baked probes that BuildProbes turned off back to the scene.
            foreach (ReflectionProbe legacy in disabledLegacyProbes)
            {
                if (legacy != null)
                {
                    legacy.enabled = true;
                }
            }

            if (roofMesh != null)
            {
                Destroy(roofMesh);
            }

            if (roofMaterial != null)
            {
                Destroy(roofMaterial);
            }

            if (root != null)
            {
                Destroy(root.gameObject);
            }
        }

        void Start()
        {
            // Runs after Awake has created root, which the fallback sun and both volumes are
            // parented under.
            FindSun();
            SetupSky();
            SetupVolumes();
            EnablePostProcessing();
            // Settings changes can toggle post-processing and force a probe rebuild when the
            // realtime-probe quality flag flips.
            GameSettings.Changed += EnablePostProcessing;
            GameSettings.Changed += OnSettingsChanged;
            // Если временем не управляет клиент, сразу берется машинное время.
            if (!HomeTimeOfDay.ClientDriven)
            {
                // Jumps straight to machine time at startup instead of easing from whatever phase
                // CozyTime held.
                CozyTime.Set(TimeOfDayMath.MachineAutoPhase());
            }

            // Ensures the first LateUpdate applies the phase even if no Changed event fires.
            dirty = true;
        }

        private void OnPhaseChanged(float phase)
        {
            dirty = true;
        }

        void Update()
        {
            if (!HomeTimeOfDay.ClientDriven)
            {
                // Re-samples the target at most once per unscaled second; in between, the cached
                // target is reused.
                if (machineTarget < 0f || Time.unscaledTime >= nextMachineCheck)
                {
                    nextMachineCheck = Time.unscaledTime + 1f;
                    machineTarget = TimeOfDayMath.MachineAutoPhase();
                }
                float phase = CozyTime.Phase;
                float target = machineTarget;
                // плавное догоняние к машинному времени: никаких щелчков
                if (!Mathf.Approximately(phase, target))
                {
                    // Uses unscaled delta time, so a paused or scaled Time.timeScale does not stop
                    // the catch-up.
                    CozyTime.Set(TimeOfDayMath.Step(phase, target, Time.unscaledDeltaTime, 15f));
                }
            }
            // Also true on the first frame because builtRevision starts at -1, which builds
            // everything once.
            if (builtRevision != ApartmentRuntime.Revision)
            {
                OnApartmentChanged();
            }
        }

        void LateUpdate()
        {
            // The flag is cleared before Apply, so a phase change raised during Apply marks the
            // next frame dirty instead of being lost.
            if (dirty)
            {
                dirty = false;
                Apply(CozyTime.Phase);
            }

            // Runs every frame, even without a phase change, to advance a running probe pass or
            // notice lamp changes.
            UpdateProbes();
        }

        private void FindSun()
        {
            if (sun != null)
            {
                return;
            }

            // Lookup order: named object, then RenderSettings.sun if directional, then the
            // brightest directional light; for example, of two lights at 1.0 and 1.6 the 1.6 one
            // wins.
            GameObject found = GameObject.Find(SunName);
            if (found != null)
            {
                sun = found.GetComponent<Light>();
            }

            if (sun == null && RenderSettings.sun != null && RenderSettings.sun.type == LightType.Directional)
            {
                sun = RenderSettings.sun;
            }

            if (sun == null)
            {
                foreach (Light l in FindObjectsByType<Light>(FindObjectsSortMode.None))
                {
                    if (l.type == LightType.Directional)
                    {
                        if (sun == null || l.intensity > sun.intensity)
                        {
                            sun = l;
                        }
                    }
                }
            }

            if (sun == null)
            {
                // Created under root, so it is destroyed together with the rest in OnDestroy.
                sun = new GameObject("Sun_DayNight").AddComponent<Light>();
                sun.type = LightType.Directional;
                sun.transform.SetParent(root, false);
            }

            sun.shadows = LightShadows.Soft;
            // Forces soft shadows on whichever light was picked and registers it as the scene sun.
            RenderSettings.sun = sun;
        }

        private void SetupSky()
        {
            originalSky = RenderSettings.skybox;
            // Only a procedural-shader skybox is copied; otherwise skyMaterial stays null and
            // Apply leaves the sky untouched, and the shared material asset is never edited.
            if (originalSky != null && originalSky.shader != null && originalSky.shader.name.Contains("Procedural"))
            {
                skyMaterial = new Material(originalSky) { name = "Sky (daynight)" };
                RenderSettings.skybox = skyMaterial;
            }
        }

        private void SetupVolumes()
        {
            VolumeProfile day = Resources.Load<VolumeProfile>(DayProfileResource);
            VolumeProfile evening = Resources.Load<VolumeProfile>(EveningProfileResource);
            if (day == null)
            {
                day = BuildProfile(false);
            }

            if (evening == null)
            {
                evening = BuildProfile(true);
            }

            // The evening volume has the higher priority, so its weight, blended in Apply,
            // overrides the day volume, which Apply keeps at weight 1.
            dayVolume = AddVolume("Volume_Day", day, 50f);
            eveningVolume = AddVolume("Volume_Evening", evening, 51f);
        }

        private Volume AddVolume(string name, VolumeProfile profile, float priority)
        {
            GameObject host = new GameObject(name);
            host.transform.SetParent(root, false);
            Volume volume = host.AddComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = priority;
            volume.sharedProfile = profile;
            // Starts inactive until the first Apply sets the weights.
            volume.weight = 0f;
            return volume;
        }

        // Профиль = UnityEngine.Rendering.VolumeProfile, наполненный FillProfile (те же параметры,
        // что и у ресурсов RalteVio/Lighting/Volume_Day|Evening).
        public static VolumeProfile BuildProfile(bool evening)
        {
            VolumeProfile profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.name = evening ? "Volume_Evening (runtime)" : "Volume_Day (runtime)";
            FillProfile(profile, evening);
            return profile;
        }

        // Параметры post-processing; общая точка для рантайма и генератора ассетов.
        public static void FillProfile(VolumeProfile p, bool evening)
        {
            ColorAdjustments color = Get<ColorAdjustments>(p);
            color.postExposure.Override(evening ? -0.05f : 0.12f);
            color.contrast.Override(evening ? 8f : 5f);
            color.saturation.Override(evening ? 4f : 6f);
            color.colorFilter.Override(evening ? new Color(1f, 0.93f, 0.86f) : new Color(1f, 0.985f, 0.95f));

            WhiteBalance balance = Get<WhiteBalance>(p);
            balance.temperature.Override(evening ? 16f : 5f);
            balance.tint.Override(evening ? 3f : 0f);

            Bloom bloom = Get<Bloom>(p);
            bloom.threshold.Override(evening ? 0.85f : 1.1f);
            bloom.intensity.Override(evening ? 0.75f : 0.2f);
            bloom.scatter.Override(evening ? 0.72f : 0.6f);

            Vignette vignette = Get<Vignette>(p);
            vignette.intensity.Override(evening ? 0.28f : 0.12f);
            vignette.smoothness.Override(evening ? 0.5f : 0.4f);
            vignette.color.Override(evening ? new Color(0.07f, 0.04f, 0.09f) : Color.black);
        }

        // Для генератора ассетов: заполняет ScriptableObject, если это
        // UnityEngine.Rendering.VolumeProfile, и возвращает его компоненты для сериализации.
        public static ScriptableObject[] FillProfileAsset(ScriptableObject asset, bool evening)
        {
            // Any other asset type yields null without changes.
            VolumeProfile profile = asset as VolumeProfile;
            if (profile == null)
            {
                return null;
            }

            FillProfile(profile, evening);
            return profile.components.ToArray();
        }

        public static System.Type ProfileType => typeof(VolumeProfile);

        /// <summary>
        /// Reuses an existing component so repeated fills do not add duplicates; Add with true
        /// marks every parameter of a new component as overridden, and the component is
        /// re-activated either way.
        /// </summary>
        private static T Get<T>(VolumeProfile p) where T : VolumeComponent
        {
            if (!p.TryGet(out T component))
            {
                component = p.Add<T>(true);
            }

            component.active = true;
            return component;
        }

        private void EnablePostProcessing()
        {
            Camera main = Camera.main;
            if (main == null)
            {
                return;
            }

            UniversalAdditionalCameraData data = main.GetUniversalAdditionalCameraData();
            if (data == null)
            {
                return;
            }

            // Post-processing is off only on the low quality level; with no settings loaded it
            // stays on, and the camera is written only when the value differs.
            bool wanted = GameSettings.Current == null || GameSettings.Current.Quality != SettingsData.QualityLow;
            if (data.renderPostProcessing != wanted)
            {
                data.renderPostProcessing = wanted;
            }
        }

        private void OnApartmentChanged()
        {
            builtRevision = ApartmentRuntime.Revision;
            // Views are rebuilt first because the facade direction used for the sun yaw comes from
            // them.
            views.Rebuild(root);
            views.SetPhase(CozyTime.Phase);
            Vector3 shine = views.MainFacadeOutward;
            // The yaw of looking against the outward normal, i.e. into the room; for example,
            // outward +X gives 270°; a near-zero vector (squared length 0.01 or less) falls back
            // to 0.
            facadeYaw = shine.sqrMagnitude > 0.01f ? Quaternion.LookRotation(-shine, Vector3.up).eulerAngles.y : 0f;
            BuildRoof();
            NoGlassShadows();
            BuildProbes();
            dirty = true;
        }

        /// <summary>
        /// The previous roof object and mesh are destroyed on every call; the material is created
        /// once and reused across rebuilds.
        /// </summary>
        private void BuildRoof()
        {
            if (roof != null)
            {
                Destroy(roof);
            }

            if (roofMesh != null)
            {
                Destroy(roofMesh);
            }

            roof = null;
            roofMesh = null;
            ApartmentTemplate template = ApartmentRuntime.Template;
            if (template == null)
            {
                return;
            }

            List<Vector3> vertices = new List<Vector3>();
            List<int> triangles = new List<int>();
            foreach (ApartmentRoom room in template.Rooms)
            {
                // A room is skipped if it has fewer than three points, if any point fails IsPoint,
                // or if triangulation returns null.
                if (room == null || room.Polygon == null || room.Polygon.Length < 3)
                {
                    continue;
                }

                bool numeric = true;
                foreach (float[] point in room.Polygon)
                {
                    if (!ApartmentTemplate.IsPoint(point))
                    {
                        numeric = false;
                    }
                }

                if (!numeric)
                {
                    continue;
                }

                Vector2[] polygon = ApartmentTemplate.Points(room.Polygon);
                int[] tris = ApartmentMeshMath.TriangulateFloor(polygon);
                if (tris == null)
                {
                    continue;
                }

                // Raised 0.02 above the room height; b offsets this room's indices into the shared
                // list, so with a 4-point first room, the second room's index 0 becomes 4.
                float height = template.RoomHeight(room) + 0.02f;
                int b = vertices.Count;
                foreach (Vector2 p in polygon)
                {
                    Vector2 w = template.ToWorld(p);
                    vertices.Add(new Vector3(w.x, height, w.y));
                }

                foreach (int t in tris)
                {
                    triangles.Add(b + t);
                }
            }

            if (vertices.Count == 0)
            {
                return;
            }

            // двусторонний потолок, только тень: закрывает комнаты от солнца
            int halfCount = vertices.Count;
            int halfTriCount = triangles.Count;
            List<Vector3> normals = new List<Vector3>();
            for (int i = 0; i < halfCount; i++)
            {
                normals.Add(Vector3.up);
            }

            for (int i = 0; i < halfCount; i++)
            {
                vertices.Add(vertices[i]);
                normals.Add(Vector3.down);
            }

            for (int i = 0; i + 2 < halfTriCount; i += 3)
            {
                triangles.Add(triangles[i] + halfCount);
                triangles.Add(triangles[i + 2] + halfCount);
                triangles.Add(triangles[i + 1] + halfCount);
            }

            roofMesh = new Mesh { name = "DayNight_Roof" };
            roofMesh.SetVertices(vertices);
            roofMesh.SetNormals(normals);
            roofMesh.SetTriangles(triangles, 0);
            roofMesh.RecalculateBounds();

            roof = new GameObject("DayNight_RoofShadow");
            roof.transform.SetParent(root, false);
            roof.AddComponent<MeshFilter>().sharedMesh = roofMesh;
            MeshRenderer renderer = roof.AddComponent<MeshRenderer>();
            if (roofMaterial == null)
            {
                Shader lit = Shader.Find("Universal Render Pipeline/Lit");
                if (lit != null)
                {
                    roofMaterial = new Material(lit) { name = "DayNight_Roof" };
                }
            }

            renderer.sharedMaterial = roofMaterial;
            // Invisible in the image but casting shadows, so the sun does not light rooms through
            // their open tops.
            renderer.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
            renderer.receiveShadows = false;
            renderer.renderingLayerMask = 255u; // слои света 0–7
        }

        /// <summary>
        /// Turns off shadow casting on opening renderers that look like glass: the renderer or one
        /// of its materials is named with "glass", or a material's render queue is 2450 (AlphaTest)
        /// or higher.
        /// </summary>
        private void NoGlassShadows()
        {
            int count = 0;
            foreach (ApartmentOpeningRenderer opening in ApartmentRuntime.OpeningRenderers)
            {
                Renderer r = opening?.Renderer;
                // Renderers that already cast no shadows are skipped and not counted in the log.
                if (r == null || r.shadowCastingMode == ShadowCastingMode.Off)
                {
                    continue;
                }

                bool glass = r.name.ToLowerInvariant().Contains("glass");
                foreach (Material m in r.sharedMaterials)
                {
                    if (m != null && (m.renderQueue >= 2450 || m.name.ToLowerInvariant().Contains("glass")))
                    {
                        glass = true;
                    }
                }

                if (glass)
                {
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    count++;
                }
            }

            if (count > 0)
            {
                Debug.Log("[RalteVio] daynight: window glass without shadows=" + count);
            }
        }

        // Карта отражений: по одной realtime-пробе на комнату, рендер по запросу из скрипта.
        // Перерендер — в UpdateProbes по смене фазы и по изменению состояния ламп.
        private void BuildProbes()
        {
            // Tears down the previous set and restores the baked probes before deciding whether to
            // build again.
            foreach (ReflectionProbe probe in probes)
            {
                if (probe != null)
                {
                    Destroy(probe.gameObject);
                }
            }

            probes.Clear();
            foreach (ReflectionProbe legacy in disabledLegacyProbes)
            {
                if (legacy != null)
                {
                    legacy.enabled = true;
                }
            }

            disabledLegacyProbes.Clear();
            probeQueue = -1;
            // Remembered so that OnSettingsChanged can rebuild when this quality flag later flips.
            probesBuiltWithRealtime = QualitySettings.realtimeReflectionProbes;
            if (!reflectionProbes || !probesBuiltWithRealtime)
            {
                return;
            }

            if (DevSwitches.Off("probes"))
            {
                Debug.Log("[RalteVio] daynight: reflection probes OFF (dev-off.txt)");
                return;
            }

            ApartmentFloor floor = ApartmentRuntime.Floor;
            if (floor != null)
            {
                for (int i = 0; i < floor.Count; i++)
                {
                    Vector2[] poly = floor.Polygons[i];
                    Vector2 min = poly[0], max = poly[0];
                    foreach (Vector2 p in poly)
                    {
                        min = Vector2.Min(min, p);
                        max = Vector2.Max(max, p);
                    }

                    float ceiling = floor.CeilingHeights[i];
                    GameObject host = new GameObject("ReflectionProbe_" + floor.RoomIds[i]);
                    host.transform.SetParent(root, false);
                    // Centred on the room's bounding box at height min(1.4, half ceiling); a 2.7
                    // ceiling gives 1.35 and a 3.0 ceiling gives 1.4.
                    host.transform.position = new Vector3((min.x + max.x) * 0.5f, Mathf.Min(1.4f, ceiling * 0.5f), (min.y + max.y) * 0.5f);
                    ReflectionProbe probe = host.AddComponent<ReflectionProbe>();
                    probe.mode = ReflectionProbeMode.Realtime;
                    probe.refreshMode = ReflectionProbeRefreshMode.ViaScripting;
                    probe.timeSlicingMode = ReflectionProbeTimeSlicingMode.IndividualFaces;
                    probe.resolution = probeResolution;
                    probe.hdr = true;
                    probe.boxProjection = true;
                    probe.importance = 2;
                    probe.blendDistance = 0.4f;
                    // With root at the origin, the box spans world height 0 to ceiling + 0.1
                    // whatever the probe height (for example 0 to 2.8 for a 2.7 ceiling), padded
                    // by 0.15 horizontally.
                    probe.size = new Vector3(max.x - min.x + 0.15f, ceiling + 0.1f, max.y - min.y + 0.15f);
                    probe.center = new Vector3(0f, ceiling * 0.5f + 0.05f - host.transform.position.y, 0f);
                    probe.nearClipPlane = 0.05f;
                    probe.farClipPlane = 30f;
                    probe.shadowDistance = 15f;
                    probe.clearFlags = ReflectionProbeClearFlags.Skybox;
                    probes.Add(probe);
                }
            }

            // Запеченные пробы без текстуры отключаются, пока есть свой realtime-набор.
            foreach (ReflectionProbe legacy in FindObjectsByType<ReflectionProbe>(FindObjectsSortMode.None))
            {
                if (legacy == null || probes.Contains(legacy))
                {
                    continue;
                }

                // Only baked probes with no texture are turned off, and only when at least one own
                // probe exists.
                if (legacy.mode == ReflectionProbeMode.Baked && legacy.bakedTexture == null && probes.Count > 0)
                {
                    legacy.enabled = false;
                    disabledLegacyProbes.Add(legacy);
                }
            }

            // Schedules the first pass 1.5 s after the build.
            probePhase = -1f;
            probeRenderAt = Time.unscaledTime + 1.5f;
        }

        private void OnSettingsChanged()
        {
            // Rebuilds only after the first build and only when the realtime-probe quality flag
            // has changed.
            if (builtRevision >= 0 && probesBuiltWithRealtime != QualitySettings.realtimeReflectionProbes)
            {
                BuildProbes();
            }
        }

        /// <summary>
        /// Either advances a running pass or decides when to start one; with 5 probes, renders fall
        /// at 0, 0.15, …, 0.6 s and the pass closes at 0.75 s.
        /// </summary>
        private void UpdateProbes()
        {
            if (probes.Count == 0)
            {
                return;
            }

            float now = Time.unscaledTime;

            // пробы рендерятся по одной, не чаще раза в 0.15с
            if (probeQueue >= 0)
            {
                if (now < nextProbeStep)
                {
                    return;
                }

                nextProbeStep = now + 0.15f;
                // Null or inactive probes are skipped without using up a step.
                while (probeQueue < probes.Count && (probes[probeQueue] == null || !probes[probeQueue].isActiveAndEnabled))
                {
                    probeQueue++;
                }

                if (probeQueue < probes.Count)
                {
                    probes[probeQueue].RenderProbe();
                    probeQueue++;
                }
                else
                {
                    probeQueue = -1;
                    ProbeRenders++;
                }

                return;
            }

            float phase = CozyTime.Phase;
            if (probeRenderAt < 0f)
            {
                // At the end states any phase change schedules a pass; during the transition only
                // a change of 0.25 or more does, so a pass made at 0.3 is repeated at 0.55 but not
                // at 0.54.
                bool transition = phase > 0.001f && phase < 0.999f;
                if ((!transition && !Mathf.Approximately(phase, probePhase))
                    || (transition && Mathf.Abs(phase - probePhase) >= 0.25f))
                {
                    probeRenderAt = now + 0.2f;
                }

                if (now >= nextLightHashCheck)
                {
                    nextLightHashCheck = now + 1f;
                    // Lamp state is checked once per second and re-renders only if 4 s have passed
                    // since the last pass start.
                    if (layers != null && layers.LightStateHash != probeLightHash && now - lastProbeRender >= 4f)
                    {
                        probeRenderAt = now + 0.3f;
                    }
                }
            }

            // A pass already scheduled is not moved by later triggers until it starts.
            if (probeRenderAt < 0f || now < probeRenderAt)
            {
                return;
            }

            probeRenderAt = -1f;
            lastProbeRender = now;
            // The phase and lamp hash are captured at pass start, so changes during the pass
            // schedule another pass.
            probePhase = phase;
            if (layers != null)
            {
                probeLightHash = layers.LightStateHash;
            }

            probeQueue = 0;
            nextProbeStep = now;
        }

        private void Apply(float phase)
        {
            appliedPhase = phase;
            ApplySun(phase);

            // Piecewise blend; phase 0.25 gives the midpoint of day and dusk ambient.
            Color ambient = phase < 0.5f
                ? Color.Lerp(dayAmbient, duskAmbient, phase / 0.5f)
                : Color.Lerp(duskAmbient, eveningAmbient, (phase - 0.5f) / 0.5f);
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = ambient;

            SphericalHarmonicsL2 ambientProbe = default;
            // The ambient probe is rebuilt from the same flat colour, converted to linear in
            // linear colour space, so probe-lit objects match the flat ambient.
            ambientProbe.AddAmbientLight(QualitySettings.activeColorSpace == ColorSpace.Linear ? ambient.linear : ambient);
            RenderSettings.ambientProbe = ambientProbe;

            if (skyMaterial != null)
            {
                if (skyMaterial.HasProperty("_Exposure"))
                {
                    // Each sky property is set only if the shader exposes it.
                    skyMaterial.SetFloat("_Exposure", Mathf.Lerp(daySkyExposure, eveningSkyExposure, Mathf.SmoothStep(0f, 1f, phase)));
                }

                if (skyMaterial.HasProperty("_SkyTint"))
                {
                    skyMaterial.SetColor("_SkyTint", Color.Lerp(new Color(0.5f, 0.55f, 0.62f), new Color(0.22f, 0.26f, 0.5f), phase));
                }

                if (skyMaterial.HasProperty("_AtmosphereThickness"))
                {
                    skyMaterial.SetFloat("_AtmosphereThickness", Mathf.Lerp(1.0f, 0.7f, phase));
                }
            }

            if (dayVolume != null)
            {
                dayVolume.weight = 1f;
            }

            if (eveningVolume != null)
            {
                // Smoothstep weight: phase 0.25 gives 0.156 and phase 0.5 gives 0.5.
                eveningVolume.weight = Mathf.SmoothStep(0f, 1f, phase);
            }

            if (views != null)
            {
                views.SetPhase(phase);
            }
        }

        private void ApplySun(float phase)
        {
            if (sun == null)
            {
                return;
            }

            // t maps phase 0 to sunsetPhase onto 0 to 1; for example, with the defaults, phase 0.7
            // gives intensity 1.1 × (1 − 0.571) ≈ 0.47.
            float t = Mathf.Clamp01(phase / Mathf.Max(0.05f, sunsetPhase));
            float intensity = phase < 0.5f
                ? Mathf.Lerp(daySunIntensity, duskSunIntensity, phase / 0.5f)
                : Mathf.Lerp(duskSunIntensity, 0f, Mathf.InverseLerp(0.5f, sunsetPhase, phase));
            // Past sunsetPhase the light is disabled and keeps its last rotation and colour.
            bool visible = phase < sunsetPhase && intensity > 0.01f;
            if (sun.enabled != visible)
            {
                sun.enabled = visible;
            }

            if (!visible)
            {
                return;
            }

            float s = Mathf.SmoothStep(0f, 1f, t);
            Vector3 euler = new Vector3(
                Mathf.Lerp(daySunEuler.x, Mathf.Max(2f, duskSunEuler.x * (1f - Mathf.InverseLerp(0.6f, 1f, t))), s),
                facadeYaw + Mathf.LerpAngle(daySunEuler.y, duskSunEuler.y, s),
                0f);
            sun.transform.rotation = Quaternion.Euler(euler);
            // For example, phase 0.2 is halfway between the day and golden colours.
            sun.color = phase < 0.4f
                ? Color.Lerp(daySunColor, goldenSunColor, phase / 0.4f)
                : Color.Lerp(goldenSunColor, duskSunColor, Mathf.InverseLerp(0.4f, sunsetPhase, phase));
            sun.intensity = intensity;
        }

        public string Describe()
        {
            // One-line debug summary of the requested and applied phase, sun, ambient, evening
            // weight, probes, roof and views.
            return "phase=" + CozyTime.Phase.ToString("F2")
                + " applied=" + appliedPhase.ToString("F2")
                + " sun=" + (sun != null ? (sun.enabled ? "on " + sun.intensity.ToString("F2") : "off") : "-")
                + " ambient=" + RenderSettings.ambientLight
                + " evening volume=" + (eveningVolume != null ? eveningVolume.weight.ToString("F2") : "-")
                + " probes=" + probes.Count + " renders=" + ProbeRenders
                + " roof=" + HasRoof
                + " " + (views != null ? views.Describe() : "");
        }
    }
}
