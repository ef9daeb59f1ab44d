/*
 * Builds a small photo studio for the character editor out of code, far from the playable scene,
 * and lends it the main camera while the editor is open. Build must run first: it creates a root
 * object at Origin, fills it with floor, podium, backdrop mesh, lights, garland quads, particle
 * bokeh and catalog props, then switches the root off. Show turns the root on, spawns a
 * visual-only copy of the player prefab if there is none yet, disables the third-person rig and
 * saves the camera's field of view and pose; Hide puts them back. While shown, LateUpdate reads
 * the mouse, poses the character, places the camera and flickers the garland each frame on
 * unscaled time, so the stage keeps moving even when the game's time scale is zero. SetAppearance,
 * Focus and Celebrate only change state that this per-frame loop reads.
 */
using RalteVio.Net;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RalteVio.Client
{
    /// <summary>
    /// Фотостудия редактора персонажа: кукла на подиуме в светлой студии с гирляндой
    /// и мягкими частицами — отдельно от социальной сцены. Свет — тёплый ключевой софтбокс,
    /// холодный rim для формы и два точечных заполняющих; фон — кольцо-цикл с градиентом
    /// от тёплого персика к прохладной лаванде. Основная камера на время редактора
    /// переезжает сюда, а по закрытию возвращается на место. Стенд строится из кода.
    /// </summary>
    public sealed class CreatorStage : MonoBehaviour
    {
        // Далеко в стороне от любой настоящей сцены — в кадре по соседству
        // не окажется чужих комнат.
        public static readonly Vector3 Origin = new Vector3(-400f, 0f, 400f);
        /// <summary>
        /// Local height of the podium's top surface, where the character's feet go; PodiumTop is
        /// built so its top lands exactly here (0.10 + 0.04 = 0.14).
        /// </summary>
        private const float PodiumHeight = 0.14f;
        private const float PodiumRadius = 0.78f;
        /// <summary>
        /// Radius of the backdrop arc; the floor disc uses it too, plus 0.6 m so the floor reaches
        /// past the backdrop's foot.
        /// </summary>
        private const float CycRadius = 5.2f;
        private const float CycHeight = 5f;

        private Transform root;
        private Camera cam;
        private ThirdPersonCamera rig;
        /// <summary>
        /// The rig's own enabled state from before Show, so Hide restores it instead of forcing it
        /// on.
        /// </summary>
        private bool rigWasEnabled;
        /// <summary>
        /// Gates LateUpdate and makes the setup in Show run once per opening, not once per call.
        /// </summary>
        private bool shown;
        private float savedFov;
        private Vector3 savedCamPos;
        private Quaternion savedCamRot;
        private GameObject character;
        private Animator animator;
        private ModularAvatarView view;
        private AvatarFraming framing;
        /// <summary>
        /// Degrees about Y; reset to 180 on every opening, which turns the model toward the
        /// camera's side of the stage.
        /// </summary>
        private float yaw = 180f;       // лицом к камере-объективу
        private float yawVelocity;      // для инерции после броска drag
        private bool dragging;
        private Vector2 lastMouse;
        private float time;
        /// <summary>
        /// Advances at dt / 1.8, so the opening dolly takes 1.8 seconds of unscaled time.
        /// </summary>
        private float intro;            // 0→1, наезд камеры при открытии
        private float focus;            // 0 — вся фигура, 1 — лицо+плечи
        private float focusWanted;
        /// <summary>
        /// Each scroll notch adds ±0.2 within [-1, 1]; it is added to focusWanted and the sum is
        /// clamped to [0, 1].
        /// </summary>
        private float zoomOffset;       // колесо мыши подгоняет focus
        private Vector3 smoothedHead;   // цель наведения камеры не дёргается вместе с головой
        /// <summary>
        /// False until the first camera update of an opening, which snaps smoothedHead to the head
        /// instead of sweeping it from a stale point.
        /// </summary>
        private bool headInit;
        /// <summary>
        /// Unscaled-time deadline for the celebration hop.
        /// </summary>
        private float celebrateUntil;
        /// <summary>
        /// Phase accumulator for the hop, in radians.
        /// </summary>
        private float hop;
        private float frameYaw = 8f;    // постоянное «художественное» смещение ракурса

        // Гирлянда: лампочки по кривой, мерцают каждая со своей фазой.
        private readonly System.Collections.Generic.List<Transform> bulbs =
            new System.Collections.Generic.List<Transform>();
        /// <summary>
        /// bulbs, bulbMaterials and bulbPhase are filled together in BuildGarland and always read
        /// with the same index.
        /// </summary>
        private readonly System.Collections.Generic.List<Material> bulbMaterials =
            new System.Collections.Generic.List<Material>();
        private readonly System.Collections.Generic.List<float> bulbPhase =
            new System.Collections.Generic.List<float>();

        /// <summary>Клики и прокрутка над панелью не должны крутить модель.</summary>
        public System.Func<bool> PointerOverUi;

        public bool Shown => shown;
        public bool HasCharacter => character != null;
        /// <summary>
        /// Null until a character spawns, and stays null when the model is not modular.
        /// </summary>
        public ModularAvatarView View => view;

        // ================================ СБОРКА ================================

        public void Build(Camera mainCamera)
        {
            cam = mainCamera;
            // Either may be null; Show, Hide and LateUpdate check before touching them.
            rig = cam != null ? cam.GetComponent<ThirdPersonCamera>() : null;

            var go = new GameObject("CharacterCreatorStage");
            root = go.transform;
            root.position = Origin;
            // Looked up once and shared by every Lit material the builders make.
            var litShader = FindLitShader();

            // Every builder parents its objects under root, so root must exist before them.
            BuildFloorAndPodium(litShader);
            BuildCyclorama();
            BuildLights();
            BuildGarland();
            BuildBokeh();
            BuildProps();

            // Включается только когда открывается редактор.
            go.SetActive(false);
        }

        /// <summary>
        /// The stage root is a separate object, not a child of this component, so it is destroyed
        /// here or it would outlive it.
        /// </summary>
        private void OnDestroy()
        {
            if (root != null) Destroy(root.gameObject);
        }

        /// <summary>
        /// framing — постоянное смещение ракурса камеры в градусах.
        /// </summary>
        public void Show(AppearanceDto appearance, float framing)
        {
            // Calling Show before Build does nothing.
            if (root == null) return;
            // Updated on every call, even while the stage is already open.
            frameYaw = framing;
            // Setup runs only on the closed-to-open transition; a repeat Show while open must not
            // overwrite the saved camera state with the stage's own camera pose.
            if (!shown)
            {
                shown = true;
                root.gameObject.SetActive(true);
                // Spawned lazily and kept across openings, because Hide does not destroy it; if
                // spawning failed, the next opening tries again.
                if (character == null) SpawnCharacter();
                if (rig != null)
                {
                    rigWasEnabled = rig.enabled;
                    rig.enabled = false;
                }
                if (cam != null)
                {
                    // Captured before LateUpdate starts moving the camera, so Hide can put it
                    // back.
                    savedFov = cam.fieldOfView;
                    savedCamPos = cam.transform.position;
                    savedCamRot = cam.transform.rotation;
                }
                // Each opening replays the dolly, faces the model to the camera and drops leftover
                // spin and scroll zoom; focus and focusWanted are kept.
                intro = 0f;
                yaw = 180f;
                yawVelocity = 0f;
                zoomOffset = 0f;
                headInit = false;
            }
            // Runs on every call, so Show also works as "open or refresh".
            SetAppearance(appearance);
        }

        public void Hide()
        {
            // Restoring without a matching Show would apply stale or default saved values.
            if (!shown) return;
            shown = false;
            if (root != null) root.gameObject.SetActive(false);
            if (cam != null)
            {
                // Only a field of view above 1° is written back, so a never-filled zero is
                // skipped.
                if (savedFov > 1f) cam.fieldOfView = savedFov;
                cam.transform.SetPositionAndRotation(savedCamPos, savedCamRot);
            }
            if (rig != null) rig.enabled = rigWasEnabled;
        }

        public void SetAppearance(AppearanceDto dto)
        {
            // With no character or a non-modular one, appearance changes are ignored.
            if (view == null) return;
            // A null DTO becomes an empty one, the catalog fills in defaults, and the result is
            // converted to state for the view.
            view.Standalone = AppearanceState.FromDto(AppearanceCatalog.WithDefaults(dto ?? new AppearanceDto()));
        }

        /// <summary>
        /// Clears scroll zoom so the chosen preset (0 = full body, 1 = face) is reached exactly.
        /// </summary>
        public void Focus(bool face) { focusWanted = face ? 1f : 0f; zoomOffset = 0f; }

        public void Celebrate()
        {
            // Gives 1.4 s of hopping in UpdateCharacter on the same unscaled clock; zeroing
            // yawVelocity stops any leftover spin.
            celebrateUntil = Time.unscaledTime + 1.4f;
            yawVelocity = 0f;
            if (animator != null)
            {
                // The state is looked up on layer 0; if the controller lacks it, only the hop
                // plays.
                int wave = Animator.StringToHash("AN_Wave");
                if (animator.HasState(0, wave))
                    animator.CrossFadeInFixedTime(wave, 0.2f, 0);
            }
        }

        // ================================ ЖИЗНЬ ================================

        private void LateUpdate()
        {
            if (!shown || cam == null) return;
            // A 0.1 s cap keeps a long stall from making the dolly, spin or smoothing jump in one
            // step.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            time += dt;
            intro = Mathf.MoveTowards(intro, 1f, dt / 1.8f);
            // 1 - exp(-4·dt) smooths the same amount per second at any frame rate: about 6% per 16
            // ms frame. Target example: focusWanted 1 with zoomOffset 0.4 clamps to 1; focusWanted
            // 0 with zoomOffset 0.4 gives 0.4.
            focus = Mathf.Lerp(focus, Mathf.Clamp01(focusWanted + zoomOffset), 1f - Mathf.Exp(-4f * dt));

            // Order matters: input changes yaw before the character applies it, the camera frames
            // the pose after it is set, and bulbs face the camera only after it has moved.
            ReadInput(dt);
            UpdateCharacter(dt);
            UpdateCamera(dt);
            UpdateGarland();
        }

        private void ReadInput(float dt)
        {
            var mouse = Mouse.current;
            // Without a mouse this returns early, so neither drag nor the inertia decay below
            // runs.
            if (mouse == null) return;
            bool overUi = PointerOverUi != null && PointerOverUi();
            var p = mouse.position.ReadValue();
            // A drag can only start outside the UI, but once started it goes on even if the
            // pointer crosses the panel.
            if (mouse.leftButton.wasPressedThisFrame && !overUi) { dragging = true; lastMouse = p; }
            if (!mouse.leftButton.isPressed) dragging = false;
            if (dragging)
            {
                // 0.35° per pixel, sign flipped: dragging 100 px to the right turns the model by
                // -35°.
                float d = -(p.x - lastMouse.x) * 0.35f;
                lastMouse = p;
                yaw += d;
                // Angular speed in degrees per second, moved halfway toward this frame's rate;
                // -3.5° in 0.016 s is -218.75°/s.
                yawVelocity = Mathf.Lerp(yawVelocity, d / Mathf.Max(dt, 0.001f), 0.5f);
            }
            else
            {
                // After release the model keeps spinning at that rate, which decays with the same
                // exponential form at rate 4.
                yaw += yawVelocity * dt;
                yawVelocity = Mathf.Lerp(yawVelocity, 0f, 1f - Mathf.Exp(-4f * dt));
            }

            // Only the sign of the scroll is used, so one event is one 0.2 step whatever its size.
            float scroll = mouse.scroll.ReadValue().y;
            if (!overUi && Mathf.Abs(scroll) > 0.01f)
                zoomOffset = Mathf.Clamp(zoomOffset + Mathf.Sign(scroll) * 0.2f, -1f, 1f);
        }

        private void UpdateCharacter(float dt)
        {
            if (character == null) return;
            // |sin| with phase advancing 9 rad/s gives bounces up to 0.08 m, about 2.9 per second,
            // so roughly four in 1.4 s.
            float hopY = 0f;
            if (Time.unscaledTime < celebrateUntil)
            {
                hop += dt * 9f;
                hopY = Mathf.Abs(Mathf.Sin(hop)) * 0.08f;
            }
            else hop = 0f;
            // Position and yaw are rewritten every frame, overriding anything else that moves the
            // copy.
            character.transform.localPosition = new Vector3(0f, PodiumHeight + hopY, 0f);
            character.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
        }

        /// <summary>
        /// Камера-объектив: вся фигура ИЛИ крупный план лица и плеч. Цель наведения
        /// плавно следует за головой, камера слегка «дышит» по орбите.
        /// </summary>
        private void UpdateCamera(float dt)
        {
            // Without a character the camera frames a fallback 1.35 m figure standing on the
            // podium at Origin.
            float height = framing != null ? framing.Height : 1.35f;
            Vector3 bodyCenter = framing != null ? framing.BodyCenter(height) : Origin + Vector3.up * (PodiumHeight + height * 0.5f);
            Vector3 headCenter = framing != null ? framing.FaceCenter(height) : Origin + Vector3.up * (PodiumHeight + height * 0.8f);
            if (!headInit) { smoothedHead = headCenter; headInit = true; }
            // Head target smoothed at rate 6, faster than focus, so it lags head sway without
            // trailing visibly.
            smoothedHead = Vector3.Lerp(smoothedHead, headCenter, 1f - Mathf.Exp(-6f * dt));

            float f = Ease.InOutSine(focus);
            float dolly = Ease.OutCubic(intro);

            Vector3 target = Vector3.Lerp(bodyCenter, smoothedHead, f);
            // For height 1.35: 3.24 m at full body, 1.485 m at close-up, plus up to 1.4 m more at
            // the start of the dolly.
            float distance = Mathf.Lerp(height * 2.4f, height * 1.1f, f) + (1f - dolly) * 1.4f;
            // При открытии объектив приезжает к фигуре под углом.
            float yawOrbit = 3.0f * Mathf.Sin(time * 0.23f) + (1f - dolly) * -12f;
            // Pitch eases from 6° down to 2° on the close-up, with a slow ±1.2° breathing sway.
            float pitch = Mathf.Lerp(6f, 2f, f) + 1.2f * Mathf.Sin(time * 0.31f);

            // Vector3.back tilted by pitch and swung by yawOrbit sets the camera on the -Z side of
            // the target, facing the backdrop arc on +Z.
            Vector3 orbit = Quaternion.Euler(pitch, yawOrbit, 0f) * Vector3.back;
            Vector3 pos = target + orbit * distance;
            // Ракурс чуть сбоку от оси персонажа, на крупном плане смещение сильнее,
            // иначе анфас выглядит как паспортное фото.
            Quaternion look = Quaternion.LookRotation(target - pos, Vector3.up)
                              * Quaternion.Euler(0f, frameYaw * Mathf.Lerp(1f, 1.35f, f), 0f);
            // The side offset turns the view rather than moving the camera, so the target sits off
            // centre; frameYaw 8 gives 8° on full body and 10.8° on the close-up.
            cam.transform.SetPositionAndRotation(pos, look);
            // Set every frame; Hide restores the saved value.
            cam.fieldOfView = 34f;   // не очень узко: портрет и рост должны читаться
        }

        private void UpdateGarland()
        {
            // cam is non-null here because LateUpdate returns early without it.
            for (int i = 0; i < bulbs.Count; i++)
            {
                bulbs[i].rotation = cam.transform.rotation;   // лампочки целятся в объектив
                // Alpha stays within 0.5–1.0; i % 5 picks one of five speeds from 1.3 to 2.78
                // rad/s, and the random phase keeps neighbours out of step.
                float alpha = 0.75f + 0.25f * Mathf.Sin(time * (1.3f + (i % 5) * 0.37f) + bulbPhase[i]);
                var m = bulbMaterials[i];
                // Each bulb has its own material, so changing one alpha does not change the
                // others.
                var c = m.color; c.a = alpha;
                m.color = c;
            }
        }

        // ================================ ПЕРСОНАЖ ================================

        private void SpawnCharacter()
        {
            // The singleton first, then a search of the loaded scenes.
            var nm = NetworkManager.Singleton != null ? NetworkManager.Singleton : FindAnyObjectByType<NetworkManager>();
            GameObject prefab = nm != null && nm.NetworkConfig != null ? nm.NetworkConfig.PlayerPrefab : null;
            // No prefab leaves an empty podium; character stays null, so View stays null and
            // SetAppearance has no effect.
            if (prefab == null)
            {
                Debug.LogWarning("[Cozy] creator: нет PlayerPrefab у NetworkManager — подиум без персонажа");
                return;
            }
            // Берём только визуальную копию модели игрока.
            var model = prefab.transform.Find("Model");
            // Ground reseating is off because the copy is placed at podium height by hand just
            // below.
            character = AvatarVisualCopy.Create(model != null ? model.gameObject : prefab, reseatToGround: false);
            character.name = "CreatorCharacter";
            // worldPositionStays false makes the local offsets below relative to the stage root.
            character.transform.SetParent(root, false);
            character.transform.localPosition = new Vector3(0f, PodiumHeight, 0f);
            character.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);

            animator = character.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                // Root motion off keeps animations from walking the model off the podium; it
                // animates even when culled and on unscaled time, like the rest of the stage.
                animator.applyRootMotion = false;
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.updateMode = AnimatorUpdateMode.UnscaledTime;
                // Speed is only set when the controller declares it as a float parameter.
                foreach (var param in animator.parameters)
                    if (param.name == "Speed" && param.type == AnimatorControllerParameterType.Float)
                        animator.SetFloat("Speed", 0f);   // стоит на месте
            }

            if (ModularAvatarView.IsModular(character))
                view = character.AddComponent<ModularAvatarView>();
            // UpdateCamera reads the figure's height, body centre and face centre from this.
            framing = new AvatarFraming(character.transform);

            // Тени на все меши.
            foreach (var r in character.GetComponentsInChildren<Renderer>(true))
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;

            // Reports whether a modular view was attached.
            Debug.Log($"[Cozy] creator character spawned modular={view != null}");
        }

        // ================================ СЦЕНА ================================

        private Shader FindLitShader()
        {
            // URP не попадает в билд без собственной ссылки в сцене — берём заведомо включённый шейдер.
            var shader = Shader.Find("Universal Render Pipeline/Lit");
            // When the URP shader is not in the build, the shader of a furniture prefab's first
            // renderer is borrowed, then the built-in Standard shader.
            if (shader != null) return shader;
            var any = Resources.Load<GameObject>("RalteVio/Furniture/Furniture_sofa_01");
            if (any != null)
            {
                var r = any.GetComponentInChildren<Renderer>();
                if (r != null && r.sharedMaterial != null) return r.sharedMaterial.shader;
            }
            return Shader.Find("Standard");
        }

        private static Material Lit(Shader shader, Color color, float smoothness)
        {
            var m = new Material(shader);
            // Both colour names are set so the material works with either the URP Lit or the
            // built-in Standard property layout; missing properties are skipped.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            return m;
        }

        private static Material Glow(Color color, Texture texture)
        {
            // Returns null if the shader is missing; every caller then skips the piece that needed
            // it.
            var shader = Shader.Find("Sprites/Default");
            if (shader == null) return null;
            var m = new Material(shader);
            m.color = color;
            if (texture != null) m.mainTexture = texture;
            return m;
        }

        private Transform Cylinder(string name, Vector3 localPos, float radius, float height,
            Material material, bool shadows)
        {
            var c = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            c.name = name;
            // The collider is removed so the stage has no physics.
            Destroy(c.GetComponent<Collider>());
            c.transform.SetParent(root, false);
            // Unity's cylinder primitive is 2 units tall and 1 across, centred on its pivot;
            // scaling by (2r, h/2, 2r) and raising it by h/2 makes localPos its base. PodiumTop:
            // base 0.10, top 0.14.
            c.transform.localPosition = localPos + Vector3.up * height * 0.5f;
            c.transform.localScale = new Vector3(radius * 2f, height * 0.5f, radius * 2f);
            var mr = c.GetComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = shadows
                ? UnityEngine.Rendering.ShadowCastingMode.On
                : UnityEngine.Rendering.ShadowCastingMode.Off;
            return c.transform;
        }

        private void BuildFloorAndPodium(Shader lit)
        {
            // The floor spans -0.02 to 0, so its top is the stage's ground level.
            Cylinder("Floor", new Vector3(0f, -0.02f, 0f), CycRadius + 0.6f, 0.02f,
                Lit(lit, new Color(0.86f, 0.74f, 0.66f), 0.15f), false);
            // Круглый ковёр с более тёмной каймой по краю.
            Cylinder("Rug", new Vector3(0f, 0f, 0f), 1.45f, 0.012f,
                Lit(lit, new Color(0.93f, 0.82f, 0.76f), 0.05f), false);
            // The border is 0.1 m wider than the rug and 1 mm lower, so the rug's top stays above
            // it where they overlap and only a ring shows.
            Cylinder("RugBorder", new Vector3(0f, -0.001f, 0f), 1.55f, 0.012f,
                Lit(lit, new Color(0.8f, 0.6f, 0.55f), 0.05f), false);
            // Подиум: тёмное основание чуть шире светлой крышки.
            Cylinder("PodiumBase", new Vector3(0f, 0.01f, 0f), PodiumRadius + 0.06f, 0.1f,
                Lit(lit, new Color(0.78f, 0.62f, 0.52f), 0.3f), true);
            // Spans 0.10–0.14, sitting on the base, which spans 0.01–0.11 and is 0.06 m wider.
            Cylinder("PodiumTop", new Vector3(0f, PodiumHeight - 0.04f, 0f),
                PodiumRadius, 0.04f, Lit(lit, new Color(0.99f, 0.95f, 0.89f), 0.35f), true);
        }

        private void BuildCyclorama()
        {
            // An unlit sprite material; the gradient comes from the vertex colours set below.
            var mat = Glow(Color.white, null);
            if (mat == null) return;

            // Дуга-цикл в 220° без крышек; цвет задаётся по вершинам.
            const int rings = 8;
            const int segments = 48;
            var verts = new System.Collections.Generic.List<Vector3>();
            var tris = new System.Collections.Generic.List<int>();
            var colors = new System.Collections.Generic.List<Color>();

            // Градиент снизу вверх: тёплый персик → розоватый → прохладная лаванда.
            Color bottomColor = new Color(0.99f, 0.84f, 0.74f);
            Color middleColor = new Color(0.96f, 0.8f, 0.8f);
            Color topColor = new Color(0.66f, 0.62f, 0.82f);
            for (int ri = 0; ri <= rings; ri++)
            {
                // v runs 0 to 1 over the 9 rings; heights step by 0.625 m up to 5 m.
                float v = ri / (float)rings;
                // Only the lower third bends inward: radius 4.3 at v = 0, about 4.85 at v = 0.125,
                // 5.14 at 0.25, and full 5.2 from 0.375 up.
                float n = Mathf.Clamp01(1f - v * 3f);
                float radius = CycRadius - n * n * 0.9f;   // нижние пояса выгибаются на пол
                float height = v * CycHeight;
                // Peach to pink over the lowest 35% of the height, then pink to lavender over the
                // rest.
                Color c = v < 0.35f ? Color.Lerp(bottomColor, middleColor, v / 0.35f) : Color.Lerp(middleColor, topColor, (v - 0.35f) / 0.65f);
                for (int s = 0; s <= segments; s++)
                {
                    // -110° to 110° in 48 steps of about 4.6°; sin on X and cos on Z centre the
                    // arc on +Z, behind the character.
                    float angle = Mathf.Lerp(-110f, 110f, s / (float)segments) * Mathf.Deg2Rad;
                    verts.Add(new Vector3(Mathf.Sin(angle) * radius, height, Mathf.Cos(angle) * radius));
                    colors.Add(c);
                }
            }
            // 49 vertices per ring, 441 in all.
            int row = segments + 1;
            for (int ri = 0; ri < rings; ri++)
                for (int s = 0; s < segments; s++)
                {
                    // Two triangles per cell between ring ri and ring ri + 1: 8 × 48 × 2 = 768
                    // triangles.
                    int a = ri * row + s;
                    int b = a + row;
                    tris.Add(a); tris.Add(a + 1); tris.Add(b);
                    tris.Add(a + 1); tris.Add(b + 1); tris.Add(b);
                }

            var mesh = new Mesh { name = "CreatorCyclorama" };
            mesh.SetVertices(verts);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            // Bounds are needed for culling, since the mesh is built from raw lists.
            mesh.RecalculateBounds();

            var go = new GameObject("Cyclorama");
            go.transform.SetParent(root, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mrc = go.AddComponent<MeshRenderer>();
            mrc.sharedMaterial = mat;
            // The backdrop neither casts nor receives shadows.
            mrc.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mrc.receiveShadows = false;
        }

        private void BuildLights()
        {
            // Ключевой: тёплый софтбокс сверху-сбоку спереди, мягкие тени.
            var keyGo = new GameObject("KeyLight");
            keyGo.transform.SetParent(root, false);
            var key = keyGo.AddComponent<Light>();
            key.type = LightType.Spot;
            key.color = new Color(1f, 0.86f, 0.72f);
            key.intensity = 9f; key.range = 9f; key.spotAngle = 48f; key.innerSpotAngle = 24f;
            key.shadows = LightShadows.Soft; key.shadowStrength = 0.65f;
            keyGo.transform.localPosition = new Vector3(-1.6f, 3.2f, -2.4f);
            // Aims the key from the front-left, on the camera's side, at a point 0.5 m above the
            // stage centre; the only light here with shadows.
            keyGo.transform.localRotation =
                Quaternion.LookRotation(new Vector3(0f, 0.5f, 0f) - keyGo.transform.localPosition);

            // Встречный холодный: вырезает силуэт сзади — rim.
            var rimGo = new GameObject("RimLight");
            rimGo.transform.SetParent(root, false);
            var rim = rimGo.AddComponent<Light>();
            rim.type = LightType.Spot;
            rim.color = new Color(0.78f, 0.74f, 1f);
            rim.intensity = 6f; rim.range = 7f; rim.spotAngle = 50f;
            rim.shadows = LightShadows.None;
            rimGo.transform.localPosition = new Vector3(1.4f, 2.4f, 1.9f);
            // Placed behind and to the right of the model, aimed at 0.7 m, to light its outline
            // from the back.
            rimGo.transform.localRotation =
                Quaternion.LookRotation(new Vector3(0f, 0.7f, 0f) - rimGo.transform.localPosition);

            // Боковой заполняющий.
            var fillGo = new GameObject("FillLight");
            fillGo.transform.SetParent(root, false);
            var fill = fillGo.AddComponent<Light>();
            fill.type = LightType.Point;
            fill.color = new Color(1f, 0.9f, 0.82f);
            fill.intensity = 1.2f; fill.range = 6f; fill.shadows = LightShadows.None;
            // A weak point light at front-right that softens the key's shadows.
            fillGo.transform.localPosition = new Vector3(1.8f, 1.4f, -2.2f);

            // Тёплое свечение от гирлянды на задний план.
            var glowGo = new GameObject("GarlandGlow");
            glowGo.transform.SetParent(root, false);
            var glow = glowGo.AddComponent<Light>();
            glow.type = LightType.Point;
            glow.color = new Color(1f, 0.75f, 0.45f);
            glow.intensity = 1.1f; glow.range = 4f; glow.shadows = LightShadows.None;
            // Sits near the garland behind the model.
            glowGo.transform.localPosition = new Vector3(0f, 2f, 2.6f);
        }

        private void BuildGarland()
        {
            // Гирлянда провисает дугой за персонажем, от одного бока до другого.
            var glowTex = UiKit.SoftDot;
            // The two ends differ in height by 0.1 m, so the strand hangs slightly tilted.
            Vector3 a = new Vector3(-2.6f, 2.35f, 3.4f);
            Vector3 b = new Vector3(2.6f, 2.25f, 3.4f);
            int count = 26;
            var colors = new[] { new Color(1f, 0.82f, 0.5f), new Color(1f, 0.7f, 0.62f), new Color(1f, 0.9f, 0.7f) };
            for (int i = 0; i < count; i++)
            {
                float t = i / (float)(count - 1);
                // The sag 2.2·t·(1 - t) peaks at 0.55 m in the middle, where the bulb hangs at
                // about 1.75 m.
                Vector3 pos = Vector3.Lerp(a, b, t) + Vector3.down * (2.2f * t * (1f - t));

                var m = Glow(colors[i % colors.Length], glowTex);
                // If the sprite shader is missing this returns on the first bulb, leaving all
                // three lists empty.
                if (m == null) return;
                var bulb = GameObject.CreatePrimitive(PrimitiveType.Quad);
                bulb.name = "Bulb" + i;
                Destroy(bulb.GetComponent<Collider>());
                bulb.transform.SetParent(root, false);
                bulb.transform.localPosition = pos;
                // Sizes cycle 0.16, 0.20, 0.24 m.
                bulb.transform.localScale = Vector3.one * (0.16f + (i % 3) * 0.04f);
                // Свой материал на каждую лампочку — у каждой своё мерцание.
                var mr = bulb.GetComponent<MeshRenderer>();
                mr.sharedMaterial = m;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                bulbs.Add(bulb.transform);
                bulbMaterials.Add(m);
                // A phase in roughly 0 to 2π.
                bulbPhase.Add(Random.Range(0f, 6.28f));
            }
        }

        /// <summary>
        /// Мягкие парящие пятнышки-боке вокруг подиума.
        /// </summary>
        private void BuildBokeh()
        {
            var mat = Glow(Color.white, UiKit.SoftDot);
            if (mat == null) return;

            var bokehGo = new GameObject("Bokeh");
            bokehGo.transform.SetParent(root, false);
            bokehGo.transform.localPosition = new Vector3(0f, 1.3f, 0.6f);
            var ps = bokehGo.AddComponent<ParticleSystem>();
            // A particle system's duration can only be set while it is stopped, so it is stopped
            // and cleared first and started at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            // Prewarm fills the volume before the first frame, so specks are there as soon as the
            // editor opens.
            main.loop = true; main.prewarm = true; main.duration = 10f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(7f, 12f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.04f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.07f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.92f, 0.78f, 0.7f), new Color(1f, 0.8f, 0.85f, 0.55f));
            // An average 9.5 s lifetime at 12 per second keeps about 114 alive, just under this
            // cap.
            main.maxParticles = 120;
            // Local space keeps the specks inside the stage even if the root moves.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.useUnscaledTime = true;

            var em = ps.emission;
            em.rateOverTime = 12f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            // A 4.2 × 2.4 × 3 m box centred 1.3 m up and 0.6 m behind the podium.
            shape.scale = new Vector3(4.2f, 2.4f, 3f);

            var noise = ps.noise;
            noise.enabled = true;
            noise.strength = 0.08f;
            noise.frequency = 0.2f;
            noise.scrollSpeed = 0.05f;

            // Плавно появляются и растворяются.
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.3f),
                    new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            // Alpha rises over the first 30% of a particle's life, holds, then fades over the last
            // 30%.
            col.color = grad;

            var renderer = bokehGo.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = mat;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            ps.Play();
        }

        private void BuildProps()
        {
            // Мебель из каталога для уюта: растения по бокам, шкаф и торшер сзади.
            Prop("plant_02", "plant_01", new Vector3(-2.1f, 0f, 1.6f), 25f);
            Prop("plant_03", "plant_01", new Vector3(2.3f, 0f, 1.2f), -30f);
            Prop("wardrobe_01", "bookshelf_01", new Vector3(-3f, 0f, 2.9f), 150f);
            var lamp = Prop("lamp_floor_02", "lamp_floor_01", new Vector3(2.9f, 0f, 2.6f), -20f);
            // Every light in the lamp, including ones on inactive children, is switched on.
            if (lamp != null)
                foreach (var l in lamp.GetComponentsInChildren<Light>(true))
                {
                    l.enabled = true;
                    l.shadows = LightShadows.None;   // тени еще «укроют» лицо модели
                }
            // No fallback id: a missing basket is left out.
            Prop("laundry_basket_01", null, new Vector3(-1.9f, 0f, -0.2f), 40f);
        }

        private GameObject Prop(string catalogId, string fallbackId, Vector3 localPos, float yawDeg)
        {
            // Props load from the furniture resources folder by the Furniture_ prefix plus the
            // catalog id.
            var prefab = Resources.Load<GameObject>("RalteVio/Furniture/Furniture_" + catalogId);
            if (prefab == null && fallbackId != null)
                prefab = Resources.Load<GameObject>("RalteVio/Furniture/Furniture_" + fallbackId);
            if (prefab == null) return null;

            // Только визуальная копия, поставленная на пол.
            var go = AvatarVisualCopy.Create(prefab, reseatToGround: true);
            // Named after the requested id even when the fallback prefab was loaded.
            go.name = "Prop_" + catalogId;
            go.transform.SetParent(root, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.Euler(0f, yawDeg, 0f);
            return go;
        }
    }
}
