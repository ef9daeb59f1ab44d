/*
 * Builds a small furnished room at a distant point, keeps it hidden, and shows it as the live
 * main-menu background with its own camera work and an animated copy of the player model. Build
 * must run first: it creates the root, room, lights, sunbeam, dust and furniture, stores the clips
 * from MenuAssets, then deactivates everything. Show turns the root on, spawns the character on
 * first use, disables the third-person rig and saves the field of view; Hide undoes this. While
 * shown, LateUpdate places the camera each frame and calls UpdateCharacter, which starts and ends
 * actions through StartAction and StopAction. Actions blend a clip over the controller through a
 * playable graph when clips exist; otherwise they crossfade into named controller states.
 */
using System;
using System.Collections.Generic;
using RalteVio.Net;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Rendering;

namespace RalteVio.Client
{
    /// <summary>
    /// Живой фон главного меню: отдельная маленькая комната вдали от мира — свои стены, окно,
    /// мебель, свет и свой ракурс камеры. Персонаж — визуальная копия префаба игрока без сетевой
    /// части; между паузами он играет эмоции и танцы.
    /// </summary>
    public sealed class MenuBackdrop : MonoBehaviour
    {
        /// <summary>
        /// World position of the backdrop root; LateUpdate builds the camera target from this plus
        /// CharacterSpot, so moving it moves room and camera together.
        /// </summary>
        public static readonly Vector3 Origin = new Vector3(400f, 0f, 400f);

        /// <summary>
        /// Local offset of the character inside the room, shared by SpawnCharacter and the camera
        /// target.
        /// </summary>
        static readonly Vector3 CharacterSpot = new Vector3(0.55f, 0f, 0.5f);
        /// <summary>
        /// Inner faces of the left wall (local x) and back wall (local z), and wall height;
        /// BuildRoom offsets the wall boxes by half their thickness from these, and the Against*
        /// helpers snap furniture to them.
        /// </summary>
        const float WallX = -2.5f, WallZ = 2.5f, WallHeight = 2.8f;

        /// <summary>
        /// Clips from MenuAssets with nulls dropped; a non-empty total decides whether
        /// SpawnCharacter builds the playable graph.
        /// </summary>
        readonly List<AnimationClip> emoteClips = new List<AnimationClip>();
        readonly List<AnimationClip> danceClips = new List<AnimationClip>();

        /// <summary>
        /// Candidate state names; SpawnCharacter keeps only those that layer 0 of the controller
        /// actually has.
        /// </summary>
        static readonly string[] EmoteStates = { "AN_Wave", "AN_Laugh", "AN_Clap", "AN_Shrug", "AN_BlowKiss", "AN_Surprise" };
        static readonly string[] DanceStates = { "AN_Dance_01", "AN_Dance_02", "AN_Dance_03" };
        /// <summary>
        /// Hashes of the states found, used only on the crossfade path when no graph exists.
        /// </summary>
        readonly List<int> emoteStates = new List<int>();
        readonly List<int> danceStates = new List<int>();

        Transform root;
        Camera cam;
        ThirdPersonCamera rig;
        /// <summary>
        /// Guards Show and Hide against repeated calls and stops LateUpdate from touching the
        /// camera while hidden.
        /// </summary>
        bool shown;
        /// <summary>
        /// Zero until Show captures it; Hide restores it only when above 1.
        /// </summary>
        float savedFov;

        GameObject character;
        Animator animator;
        ModularAvatarView view;
        /// <summary>
        /// Current local yaw, eased each frame toward yawTarget.
        /// </summary>
        float characterYaw, yawTarget;
        /// <summary>
        /// Both on unscaled time: when the next action may start and when the current one ends.
        /// </summary>
        float nextAction, actionUntil;
        bool acting;
        /// <summary>
        /// Full-path hash of the state active before a crossfaded action; zero means nothing to
        /// return to.
        /// </summary>
        int returnState;

        // Анимация живёт в графе плейблов: AnimatorController ведёт базовую позу, а поверх его
        // выхода с меняющимся весом смешивается клип действия.
        PlayableGraph graph;
        /// <summary>
        /// Two inputs: 0 is the controller, 1 is the current action clip.
        /// </summary>
        AnimationMixerPlayable mixer;
        AnimationClipPlayable clipPlayable;
        /// <summary>
        /// Set only after BuildGraph succeeds; it selects the graph path over the state-crossfade
        /// path everywhere else.
        /// </summary>
        bool graphReady;
        /// <summary>
        /// clipWeight eases toward clipWeightTarget and is written to the mixer; the controller
        /// input always gets 1 minus it.
        /// </summary>
        float clipWeight, clipWeightTarget;

        /// <summary>
        /// Grows only while shown and drives the slow camera sway.
        /// </summary>
        float orbitTime;
        /// <summary>
        /// 0..1 progress of the focus move, eased toward focusWanted.
        /// </summary>
        float focus;
        bool focusWanted;
        /// <summary>
        /// 0..1 progress of the approach after Show; reset to zero on each Show.
        /// </summary>
        float showBlend;

        public bool Shown => shown;
        public bool HasCharacter => character != null;
        public bool Acting => acting;
        /// <summary>
        /// Sums clips and found states together, so both kinds may count even though only one path
        /// is used.
        /// </summary>
        public int ClipCount => emoteClips.Count + danceClips.Count + emoteStates.Count + danceStates.Count;

        /// <summary>Строит комнату, свет, луч с пылью и мебель; сцена остаётся скрытой до Show.</summary>
        public void Build(Camera mainCamera, ThirdPersonCamera cameraRig)
        {
            // Show does nothing while root is null, so Build must come before it.
            cam = mainCamera;
            rig = cameraRig;

            var holder = new GameObject("MenuBackdrop");
            root = holder.transform;
            root.position = Origin;

            // Assets may be null; the room then uses plain coloured materials and no clips are
            // collected.
            var assets = MenuAssets.Load();
            BuildRoom(assets);
            BuildLights();
            BuildBeamAndDust();
            BuildFurniture();

            if (assets != null)
            {
                foreach (var clip in assets.emotes)
                {
                    if (clip != null) emoteClips.Add(clip);
                }
                foreach (var clip in assets.dances)
                {
                    if (clip != null) danceClips.Add(clip);
                }
            }
            // Everything built above stays inactive until Show.
            holder.SetActive(false);
        }

        void OnDestroy()
        {
            // A PlayableGraph belongs to no GameObject, so it has to be destroyed explicitly here.
            if (graph.IsValid()) graph.Destroy();
            // The root was created as a separate scene object, not a child of this component, so
            // it is removed by hand.
            if (root != null) Destroy(root.gameObject);
        }

        public void Show()
        {
            if (root == null) return;
            if (!shown)
            {
                shown = true;
                root.gameObject.SetActive(true);
                // Spawning is retried on every Show while no character exists, for example when
                // the player prefab was missing the first time.
                if (character == null) SpawnCharacter();
                // The rig is turned off so it does not fight LateUpdate over the camera transform.
                if (rig != null) rig.enabled = false;
                // Saved before LateUpdate forces the field of view to 50.
                if (cam != null) savedFov = cam.fieldOfView;
                showBlend = 0f;
                // The first action may start three seconds after the menu appears.
                nextAction = Time.unscaledTime + 3f;
                // On a later Show the graph already exists and only needs to resume.
                if (graphReady) graph.Play();
            }
        }

        public void Hide()
        {
            if (!shown) return;
            shown = false;
            // Clears acting before hiding; the clip weight itself only eases back down after the
            // next Show, when UpdateCharacter runs again.
            StopAction();
            if (graphReady) graph.Stop();
            if (root != null) root.gameObject.SetActive(false);
            // Restores only a value that Show actually captured.
            if (cam != null && savedFov > 1f) cam.fieldOfView = savedFov;
            if (rig != null) rig.enabled = true;
        }

        /// <summary>Наезд камеры на персонажа; пока он включён, новые действия не начинаются.</summary>
        public void Focus(bool on) => focusWanted = on;

        public void SetAppearance(AppearanceDto dto)
        {
            if (view == null) return;
            // A null DTO becomes an empty one before catalog defaults fill it in, so a fresh
            // character gets the default outfit.
            view.Standalone = AppearanceState.FromDto(AppearanceCatalog.WithDefaults(dto ?? new AppearanceDto()));
        }

        /// <summary>Превью наряда поверх основного; null снимает превью.</summary>
        public void SetPreview(AppearanceDto dto)
        {
            if (view == null) return;
            // Null clears the override; otherwise the preview goes through the same defaults as
            // SetAppearance.
            view.PreviewOverride = dto == null ? (AppearanceState?)null
                : AppearanceState.FromDto(AppearanceCatalog.WithDefaults(dto));
        }

        void LateUpdate()
        {
            if (!shown || cam == null) return;

            // Unscaled so the backdrop moves while the game is paused; clamped at 0.1 s so a long
            // hitch cannot jump the camera or the easing.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            orbitTime += dt;
            // showBlend reaches 1 after 2.2 s, focus after 0.8 s; both are then eased, so the
            // motion starts and stops softly.
            showBlend = Mathf.MoveTowards(showBlend, 1f, dt / 2.2f);
            focus = Mathf.MoveTowards(focus, focusWanted ? 1f : 0f, dt / 0.8f);
            float f = Ease.InOutSine(focus);
            float blend = Ease.OutCubic(showBlend);

            // камера неспешно ходит по дуге и покачивается по высоте; при появлении подъезжает
            // издалека, при фокусе — ближе к персонажу и смещает его в кадре
            float yaw = -28f + 12f * Mathf.Sin(orbitTime * Mathf.PI * 2f / 40f);
            // Yaw swings 12° either side of -28° over 40 s; pitch goes from 9° to 5° when focused,
            // plus a 1.5° wobble with a period of about 30 s (2π / 0.21).
            float pitch = Mathf.Lerp(9f, 5f, f) + 1.5f * Mathf.Sin(orbitTime * 0.21f);
            // Distance is 3.5 m unfocused and 2.2 m focused, plus 1.2 m right after Show: 4.7 m at
            // blend 0, easing to 3.5 m.
            float distance = Mathf.Lerp(3.5f, 2.2f, f) + (1f - blend) * 1.2f;
            // Extra yaw applied after LookRotation so the character sits off-centre in frame: -9°
            // normally, +13° when focused.
            float frameShift = Mathf.Lerp(-9f, 13f, f);
            // Aims one metre above the character's feet, 0.95 m when focused.
            Vector3 target = Origin + CharacterSpot + new Vector3(0f, Mathf.Lerp(1f, 0.95f, f), 0f);
            // The camera sits distance metres back along the orbit rotation's -z from the target.
            Vector3 position = target + Quaternion.Euler(pitch, yaw, 0f) * new Vector3(0f, 0f, -distance);
            Quaternion rotation = Quaternion.LookRotation(target - position, Vector3.up) * Quaternion.Euler(0f, frameShift, 0f);
            cam.transform.SetPositionAndRotation(position, rotation);
            // Forced every frame; Hide puts back the saved value.
            cam.fieldOfView = 50f;

            // The character updates after the camera for this frame.
            UpdateCharacter(dt);
        }

        // ------------------------------------------------------------- персонаж (копия с анимациями)

        void SpawnCharacter()
        {
            // Uses the singleton when set, otherwise searches the scene for a NetworkManager.
            var mgr = NetworkManager.Singleton != null ? NetworkManager.Singleton : FindAnyObjectByType<NetworkManager>();
            var player = mgr != null && mgr.NetworkConfig != null ? mgr.NetworkConfig.PlayerPrefab : null;
            // Without a player prefab the room shows empty, and Show tries again next time.
            if (player == null) { Debug.LogWarning("[Cozy] menu: нет PlayerPrefab у NetworkManager — фон без персонажа"); return; }

            // Copies only the "Model" child when present, so the rest of the player hierarchy
            // stays out of the menu.
            var model = player.transform.Find("Model");
            // keepLights is false, so any lights in the player model are switched off in the copy.
            character = VisualCopy(model != null ? model.gameObject : player, false);
            character.name = "MenuCharacter";
            character.transform.SetParent(root, false);
            character.transform.localPosition = CharacterSpot;
            // 200° is the rest heading that idle turns in UpdateCharacter vary around.
            characterYaw = 200f;
            yawTarget = characterYaw;
            character.transform.localRotation = Quaternion.Euler(0f, characterYaw, 0f);

            animator = character.GetComponentInChildren<Animator>();
            if (animator != null)
            {
                // Root motion off keeps clips from walking the character away from CharacterSpot.
                animator.applyRootMotion = false;
                // Keeps animating even when the renderers are culled.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                animator.updateMode = AnimatorUpdateMode.UnscaledTime;    // фон живёт на паузе тоже

                // персонаж стоит на месте: скорость в ноль, если такой параметр есть
                foreach (var p in animator.parameters)
                {
                    // Checked first so only an existing float parameter named Speed gets set.
                    if (p.name == "Speed" && p.type == AnimatorControllerParameterType.Float)
                        animator.SetFloat("Speed", 0f);
                }
                foreach (var s in EmoteStates)
                {
                    // Only states present on layer 0 are kept, as hashes.
                    if (animator.HasState(0, Animator.StringToHash(s))) emoteStates.Add(Animator.StringToHash(s));
                }
                foreach (var s in DanceStates)
                {
                    if (animator.HasState(0, Animator.StringToHash(s))) danceStates.Add(Animator.StringToHash(s));
                }
                // The graph is needed only when clips came from MenuAssets; otherwise actions use
                // the states found above.
                if (emoteClips.Count + danceClips.Count > 0) BuildGraph();
            }

            // Only modular avatars get a view, so SetAppearance and SetPreview do nothing for
            // other models.
            if (ModularAvatarView.IsModular(character))
            {
                view = character.AddComponent<ModularAvatarView>();
                SetAppearance(null); // наряд по умолчанию, пока не пришёл свой
            }

            foreach (var r in character.GetComponentsInChildren<Renderer>(true))
            {
                // Includes inactive renderers, so parts turned on later cast shadows too.
                r.shadowCastingMode = ShadowCastingMode.On;
            }
            Debug.Log($"[Cozy] menu character spawned modular={view != null} clips={emoteClips.Count + danceClips.Count} states={emoteStates.Count + danceStates.Count}");
        }

        /// <summary>
        /// Граф поверх контроллера: вход 0 микшера — AnimatorController, вход 1 — клип действия.
        /// Вес клипа плавно растёт и спадает, так что возврат к контроллеру идёт без рывка.
        /// </summary>
        void BuildGraph()
        {
            // Without a controller the graph is not built, graphReady stays false, and actions
            // fall back to crossfading states.
            if (animator.runtimeAnimatorController == null) return;
            graph = PlayableGraph.Create("MenuCharacter");
            // Unscaled, matching the animator and particles, so the character keeps moving during
            // a pause.
            graph.SetTimeUpdateMode(DirectorUpdateMode.UnscaledGameTime);

            var output = AnimationPlayableOutput.Create(graph, "Animation", animator);
            mixer = AnimationMixerPlayable.Create(graph, 2);
            var controller = AnimatorControllerPlayable.Create(graph, animator.runtimeAnimatorController);
            graph.Connect(controller, 0, mixer, 0);
            // Starts as pure controller; input 1 stays empty until the first StartAction.
            mixer.SetInputWeight(0, 1f);
            mixer.SetInputWeight(1, 0f);
            output.SetSourcePlayable(mixer);
            graphReady = true;
            // When the graph is built during the first Show, shown is already true, so it starts
            // here; otherwise Show starts it.
            if (shown) graph.Play();
        }

        void UpdateCharacter(float dt)
        {
            if (character == null) return;
            float now = Time.unscaledTime;

            // время действия вышло — вернуться к базе; пора — начать новое
            if (acting && now >= actionUntil) StopAction();
            // While focus is wanted no new action begins, but one already running plays out.
            if (!acting && now >= nextAction && !focusWanted) StartAction();

            // персонаж не смотрит всё время в одну сторону: перед следующим действием чуть поворачивается
            if (!acting && now >= nextAction - 2f && Mathf.Abs(Mathf.DeltaAngle(characterYaw, yawTarget)) < 1f)
            {
                // A new heading between 186° and 214° is picked in the last two seconds before an
                // action, once the previous turn is within 1°.
                yawTarget = 200f + UnityEngine.Random.Range(-14f, 14f);
            }
            // Focus overrides idle turns with a fixed heading.
            if (focusWanted) yawTarget = 205f;
            // Frame-rate independent smoothing: each frame covers 1 − e^(−1.5·dt) of the remaining
            // angle, about 14% at dt = 0.1.
            characterYaw = Mathf.LerpAngle(characterYaw, yawTarget, 1f - Mathf.Exp(-1.5f * dt));
            character.transform.localRotation = Quaternion.Euler(0f, characterYaw, 0f);

            if (graphReady)
            {
                // A full fade in or out takes 0.35 s, and the two inputs always sum to 1.
                clipWeight = Mathf.MoveTowards(clipWeight, clipWeightTarget, dt / 0.35f);
                mixer.SetInputWeight(0, 1f - clipWeight);
                mixer.SetInputWeight(1, clipWeight);
            }
        }

        void StartAction()
        {
            // Pushed forward first, so an early return below waits another 7–11 s instead of
            // retrying every frame.
            nextAction = Time.unscaledTime + UnityEngine.Random.Range(7f, 11f);
            // With the "menuactions" switch off, no action ever starts.
            if (DevSwitches.Off("menuactions")) return;

            // A 40% chance to pick a dance.
            bool dance = UnityEngine.Random.value < 0.4f;

            if (graphReady)
            {
                // A dance roll uses dance clips if any exist; otherwise emotes, and if there are
                // none either, dances. An empty emote list therefore still lets dances play.
                var pool = dance && danceClips.Count > 0 ? danceClips : emoteClips.Count > 0 ? emoteClips : danceClips;
                if (pool.Count == 0) return;
                var clip = pool[UnityEngine.Random.Range(0, pool.Count)];
                // Decided by membership, so a clip taken from the fallback pool is still timed by
                // its real kind.
                bool isDance = danceClips.Contains(clip);

                // прежний клип сначала отцепить от микшера, потом уничтожить
                if (clipPlayable.IsValid())
                {
                    graph.Disconnect(mixer, 1);
                    clipPlayable.Destroy();
                }
                // Each action gets a fresh clip playable started from time zero on mixer input 1.
                clipPlayable = AnimationClipPlayable.Create(graph, clip);
                clipPlayable.SetTime(0);
                graph.Connect(clipPlayable, 0, mixer, 1);
                // UpdateCharacter fades the clip in from its current weight.
                clipWeightTarget = 1f;
                acting = true;

                // танец — целое число циклов, не короче 6 с; эмоция — один раз, чуть раньше конца клипа
                float len = Mathf.Max(0.5f, clip.length);
                // Examples: a 2.5 s dance runs ceil(6/2.5) = 3 loops, 7.5 s; an 8 s dance runs
                // once, 8 s; a 2 s emote ends after 1.7 s; clips shorter than 0.5 s count as 0.5.
                actionUntil = Time.unscaledTime + (isDance ? Mathf.Max(6f, len * Mathf.Ceil(6f / len)) : len - 0.3f);
                // The next action comes 5–9 s after this one ends.
                nextAction = actionUntil + UnityEngine.Random.Range(5f, 9f);
                return;
            }

            // без графа — кроссфейд в состояние самого контроллера
            if (animator == null) return;
            // The same fallback between dances and emotes as on the clip path, using the found
            // states.
            var list = dance && danceStates.Count > 0 ? danceStates : emoteStates.Count > 0 ? emoteStates : danceStates;
            if (list.Count == 0) return;
            // Remembers where the controller was, so StopAction can crossfade back.
            returnState = animator.GetCurrentAnimatorStateInfo(0).fullPathHash;
            // A fixed 0.3 s crossfade on layer 0 into a random state from the list.
            animator.CrossFadeInFixedTime(list[UnityEngine.Random.Range(0, list.Count)], 0.3f, 0);
            acting = true;
            // Compares list references, so a dance roll that fell back to emotes uses the shorter
            // time.
            actionUntil = Time.unscaledTime + (list == danceStates ? 7f : 2.5f); // страховка, если выхода нет
            nextAction = actionUntil + UnityEngine.Random.Range(5f, 9f);
        }

        void StopAction()
        {
            if (!acting) return;
            acting = false;
            // On the graph path this makes UpdateCharacter fade the clip out over 0.35 s; the
            // playable stays connected until the next StartAction replaces it.
            clipWeightTarget = 0f;

            // Returns only to a state that was recorded and still exists on layer 0.
            if (!graphReady && animator != null && returnState != 0 && animator.HasState(0, returnState))
            {
                // без графа — обратно в состояние, из которого действие началось
                animator.CrossFadeInFixedTime(returnState, 0.4f, 0);
            }
        }

        // ------------------------------------------------------------------ комната и мебель

        static Material LitMaterial(Material template, Color color, Shader fallback)
        {
            // A template from assets is used as is, and the colour is ignored.
            if (template != null) return template;

            // запасной материал: URP/Lit, иначе переданный шейдер, иначе Standard
            var sh = Shader.Find("Universal Render Pipeline/Lit");
            if (sh == null) sh = fallback;
            if (sh == null) sh = Shader.Find("Standard");
            var m = new Material(sh);
            // Both colour property names are tried, so the tint applies whichever shader was
            // found.
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", color);
            if (m.HasProperty("_Color")) m.SetColor("_Color", color);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.25f);
            return m;
        }

        static Material GlowMaterial(Color color, Texture texture)
        {
            // Returns null when the shader is missing; callers then skip the glow objects.
            var sh = Shader.Find("Sprites/Default");
            if (sh == null) return null;
            var m = new Material(sh) { color = color };
            if (texture != null) m.mainTexture = texture;
            return m;
        }

        Transform Box(string name, Vector3 center, Vector3 size, Material material, bool castShadows)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            // The cube's collider is removed so the backdrop adds no physics to the scene.
            Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(root, false);
            go.transform.localPosition = center;
            go.transform.localScale = size;
            var mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            // Each box decides on its own whether it blocks light.
            mr.shadowCastingMode = castShadows ? ShadowCastingMode.On : ShadowCastingMode.Off;
            return go.transform;
        }

        /// <summary>
        /// Сама комната: пол, потолок, задняя и левая стены с плинтусами и окно с рамой в левой
        /// стене. Материалы — из MenuAssets, а без них простые цветные.
        /// </summary>
        void BuildRoom(MenuAssets assets)
        {
            // шейдер дивана — запасной, если URP/Lit не найдётся
            Shader fallback = null;
            // A shader from the sofa prefab serves as the fallback if URP/Lit cannot be found.
            var sofa = Resources.Load<GameObject>("RalteVio/Furniture/Furniture_sofa_01");
            if (sofa != null)
            {
                var r = sofa.GetComponentInChildren<Renderer>();
                if (r != null && r.sharedMaterial != null) fallback = r.sharedMaterial.shader;
            }

            var floor = LitMaterial(assets != null ? assets.floor : null, new Color(0.62f, 0.43f, 0.29f), fallback);
            var wall = LitMaterial(assets != null ? assets.wall : null, new Color(0.93f, 0.85f, 0.75f), fallback);
            var trim = LitMaterial(assets != null ? assets.trim : null, new Color(0.98f, 0.96f, 0.92f), fallback);

            const float depth = 9f, width = 9f;
            // The room extends 9 m from the walls into +x and −z: the centre is at x = −2.5 + 4.5
            // = 2 and z = 2.5 − 4.5 = −2.
            var cx = WallX + depth * 0.5f;
            var midZ = WallZ - width * 0.5f;

            Box("Floor", new Vector3(cx, -0.05f, midZ), new Vector3(depth, 0.1f, width), floor, false);
            Box("Ceiling", new Vector3(cx, WallHeight + 0.05f, midZ), new Vector3(depth, 0.1f, width), wall, false);
            // The back wall is the only wall that casts shadows.
            Box("WallBack", new Vector3(cx, WallHeight * 0.5f, WallZ + 0.06f), new Vector3(depth, WallHeight, 0.12f), wall, true);
            // The left wall casts no shadow, so the spot light placed outside it in BuildLights
            // still reaches the room.
            Box("WallLeft", new Vector3(WallX - 0.06f, WallHeight * 0.5f, midZ), new Vector3(0.12f, WallHeight, width), wall, false);
            Box("BaseboardBack", new Vector3(cx, 0.05f, WallZ - 0.01f), new Vector3(depth, 0.1f, 0.03f), trim, false);
            Box("BaseboardLeft", new Vector3(WallX + 0.01f, 0.05f, midZ), new Vector3(0.03f, 0.1f, width), trim, false);

            // окно в левой стене: светящийся проём, рама, импост и перекладина
            float windowNear = 0.25f, windowFar = 1.55f, sill = 0.9f, lintel = 2.2f;
            // The window centre is at height (0.9 + 2.2) / 2 = 1.55 and z = (0.25 + 1.55) / 2 =
            // 0.9.
            float midY = (sill + lintel) * 0.5f;
            float windowMidZ = (windowNear + windowFar) * 0.5f;

            var glow = GameObject.CreatePrimitive(PrimitiveType.Quad);
            glow.name = "WindowGlow";
            Destroy(glow.GetComponent<Collider>());
            glow.transform.SetParent(root, false);
            // Set 5 mm in from the wall face; the −90° yaw turns the quad's visible side toward
            // +x, into the room, and the scale makes it 1.3 × 1.3 m.
            glow.transform.localPosition = new Vector3(WallX + 0.005f, midY, windowMidZ);
            glow.transform.localRotation = Quaternion.Euler(0f, -90f, 0f);
            glow.transform.localScale = new Vector3(windowFar - windowNear, lintel - sill, 1f);
            var glowRenderer = glow.GetComponent<MeshRenderer>();
            glowRenderer.shadowCastingMode = ShadowCastingMode.Off;
            var glowMaterial = GlowMaterial(new Color(1f, 0.95f, 0.82f, 1f), null);
            if (glowMaterial != null) glowRenderer.sharedMaterial = glowMaterial;

            float frame = 0.07f;
            // The top and bottom pieces are lengthened by two frame widths to close the corners;
            // the sill is deeper (0.12) so it sticks out of the wall.
            Box("FrameTop", new Vector3(WallX + 0.03f, lintel + frame * 0.5f, windowMidZ), new Vector3(0.06f, frame, windowFar - windowNear + 2f * frame), trim, false);
            Box("FrameBottom", new Vector3(WallX + 0.05f, sill - frame * 0.5f, windowMidZ), new Vector3(0.12f, frame, windowFar - windowNear + 2f * frame), trim, false);
            Box("FrameA", new Vector3(WallX + 0.03f, midY, windowNear - frame * 0.5f), new Vector3(0.06f, lintel - sill, frame), trim, false);
            Box("FrameB", new Vector3(WallX + 0.03f, midY, windowFar + frame * 0.5f), new Vector3(0.06f, lintel - sill, frame), trim, false);
            Box("Mullion", new Vector3(WallX + 0.02f, midY, windowMidZ), new Vector3(0.04f, lintel - sill, 0.035f), trim, false);
            // The transom sits at 62% of the opening height, about 1.71 m.
            Box("Transom", new Vector3(WallX + 0.02f, sill + (lintel - sill) * 0.62f, windowMidZ), new Vector3(0.04f, 0.035f, windowFar - windowNear), trim, false);
        }

        // ------------------------------------------------ свет и частицы в солнечном луче

        void BuildLights()
        {
            var go = new GameObject("SunBeam");
            go.transform.SetParent(root, false);
            var light = go.AddComponent<Light>();
            light.type = LightType.Spot;
            light.color = new Color(1f, 0.8f, 0.56f);
            light.intensity = 7f;
            light.range = 11f;
            light.spotAngle = 42f;
            light.innerSpotAngle = 20f;
            light.shadows = LightShadows.Soft;
            // из-за окна, по диагонали вниз в комнату
            go.transform.localPosition = new Vector3(-4.7f, 3.5f, 0.9f);
            // Both points are local to the unrotated root, so the local rotation aims the beam at
            // the spot near the character's feet.
            go.transform.localRotation = Quaternion.LookRotation(new Vector3(0.6f, 0f, 0.75f) - go.transform.localPosition);

            var fill = new GameObject("WarmFill");
            fill.transform.SetParent(root, false);
            var f = fill.AddComponent<Light>();
            f.type = LightType.Point;
            f.color = new Color(1f, 0.84f, 0.7f);
            f.intensity = 1.1f;
            f.range = 7f;
            f.shadows = LightShadows.None;
            // A soft fill on the opposite side of the room that casts no shadows.
            fill.transform.localPosition = new Vector3(2.2f, 2.1f, -1.2f);
        }

        /// <summary>
        /// Видимый луч — полупрозрачная призма от проёма окна до пола вдоль направления от солнца;
        /// у окна она чуть светится, к полу гаснет до нуля. Пыль — частицы вдоль оси луча.
        /// </summary>
        void BuildBeamAndDust()
        {
            // The same position as the SunBeam light, so the visible beam lines up with the real
            // lighting.
            var sun = new Vector3(-4.7f, 3.5f, 0.9f);
            // The beam opening sits a little inside the window opening, so its edges stay hidden
            // behind the frame.
            float nearZ = 0.35f, farZ = 1.45f, bottomY = 1f, topY = 2.1f;
            Vector3[] top =
            {
                new Vector3(-2.49f, bottomY, nearZ), new Vector3(-2.49f, bottomY, farZ),
                new Vector3(-2.49f, topY, farZ), new Vector3(-2.49f, topY, nearZ),
            };
            Vector3[] floor = new Vector3[4];
            for (int i = 0; i < 4; i++)
            {
                Vector3 dir = (top[i] - sun).normalized;
                // The distance along dir needed to drop to y = 0.02. Example: corner (−2.49, 1,
                // 0.35) has dir.y ≈ −0.739, giving 0.98 / 0.739 ≈ 1.33 and a floor point near
                // (−1.62, 0.02, 0.13). The clamp bounds near-horizontal rays.
                float along = (top[i].y - 0.02f) / Mathf.Max(0.05f, -dir.y);
                floor[i] = top[i] + dir * along;
            }

            var vertices = new List<Vector3>();
            var colours = new List<Color>();
            var triangles = new List<int>();
            // Vertex alpha is 0.11 at the window and 0 at the floor, interpolated along each side;
            // the Sprites/Default shader multiplies vertex colour in.
            Color lit = new Color(1f, 1f, 1f, 0.11f), dead = new Color(1f, 1f, 1f, 0f);

            // Each side pairs corner i with the next corner and its floor projection into a quad
            // of two triangles: 16 vertices and 24 indices, with open ends.
            for (int i = 0; i < 4; i++)
            {
                int j = (i + 1) % 4;
                int v = vertices.Count;
                vertices.Add(top[i]); vertices.Add(top[j]); vertices.Add(floor[j]); vertices.Add(floor[i]);
                colours.Add(lit); colours.Add(lit); colours.Add(dead); colours.Add(dead);
                triangles.Add(v); triangles.Add(v + 1); triangles.Add(v + 2);
                triangles.Add(v); triangles.Add(v + 2); triangles.Add(v + 3);
            }

            var mesh = new Mesh { name = "MenuBeam" };
            mesh.SetVertices(vertices);
            mesh.SetColors(colours);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();

            var beamMaterial = GlowMaterial(new Color(1f, 0.86f, 0.62f, 1f), null);
            // Without the shader the mesh is still built, but no volume object shows it.
            if (beamMaterial != null)
            {
                var volume = new GameObject("SunBeamVolume");
                volume.transform.SetParent(root, false);
                volume.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = volume.AddComponent<MeshRenderer>();
                r.sharedMaterial = beamMaterial;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
            }

            // The dust also depends on that shader and is skipped without it.
            var material = GlowMaterial(Color.white, UiKit.SoftDot);
            if (material == null) return;

            // Corners 0 and 2 are diagonal, so their midpoints give the beam's axis at the window
            // and at the floor.
            Vector3 entry = (top[0] + top[2]) * 0.5f;
            Vector3 exit = (floor[0] + floor[2]) * 0.5f;
            var dust = new GameObject("Dust");
            dust.transform.SetParent(root, false);
            dust.transform.localPosition = (entry + exit) * 0.5f;
            // The emitter's z axis runs along the beam; the box shape below covers 90% of its
            // length.
            dust.transform.localRotation = Quaternion.LookRotation(exit - entry);

            var ps = dust.AddComponent<ParticleSystem>();
            // The added system starts playing at once; it is stopped and cleared so settings such
            // as duration can be changed before Play.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = true;
            // Prewarm fills the beam with dust before the menu first appears.
            main.prewarm = true;
            main.duration = 10f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(6f, 10f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.03f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.012f, 0.032f);
            main.startColor = new Color(1f, 0.93f, 0.78f, 0.85f);
            // At 20 per second and up to 10 s of life, about 200 could exist, so the 180 cap can
            // trim emission.
            main.maxParticles = 180;
            // Local simulation keeps the dust inside the beam relative to the root.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.useUnscaledTime = true;
            main.gravityModifier = 0f;

            var emission = ps.emission;
            emission.rateOverTime = 20f;

            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(0.9f, 0.9f, Vector3.Distance(entry, exit) * 0.9f);

            var noise = ps.noise; // лёгкое колыхание пылинок
            noise.enabled = true;
            noise.strength = 0.06f;
            noise.frequency = 0.25f;
            noise.scrollSpeed = 0.05f;

            var color = ps.colorOverLifetime;
            color.enabled = true;
            var g = new Gradient();
            // Each mote fades in over the first quarter of its life and fades out after 70%.
            g.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(1f, 0.7f), new GradientAlphaKey(0f, 1f) });
            color.color = g;

            var renderer = dust.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            ps.Play();
        }

        void BuildFurniture()
        {
            // Furniture returns null for a missing prefab, and the Against* helpers ignore null.
            var sofa = Furniture("sofa_01", new Vector3(0.3f, 0f, 1.8f), 180f);
            AgainstBackWall(sofa);

            var rug = Furniture("rug_01", new Vector3(0.4f, 0f, 0.7f), 0f);

            var plant = Furniture("plant_01", new Vector3(-2f, 0f, 2f), 30f);
            AgainstBackWall(plant);
            // Snapping to both walls puts the plant in the corner.
            AgainstLeftWall(plant);

            var table = Furniture("side_table_01", new Vector3(-1.25f, 0f, 2f), 0f);
            AgainstBackWall(table);

            // торшер светит: свои огни включить, а если их нет — тёплая точка под верхом
            var lamp = Furniture("lamp_floor_01", new Vector3(1.75f, 0f, 2.1f), 0f);
            AgainstBackWall(lamp);
            if (lamp != null)
            {
                bool lit = false;
                foreach (var l in lamp.GetComponentsInChildren<Light>(true))
                {
                    // Lights are switched on even if disabled in the prefab, and their shadows are
                    // turned off.
                    l.enabled = true;
                    l.shadows = LightShadows.None;
                    lit = true;
                }
                if (!lit)
                {
                    // World-space bounds, which is why the fallback light below sets its world
                    // position.
                    var bounds = Bounds(lamp);
                    var glow = new GameObject("LampGlow").AddComponent<Light>();
                    glow.transform.SetParent(root, false);
                    // 0.25 m below the lamp's top and 0.1 m toward the room.
                    glow.transform.position = new Vector3(bounds.center.x, bounds.max.y - 0.25f, bounds.center.z - 0.1f);
                    glow.type = LightType.Point;
                    glow.color = new Color(1f, 0.72f, 0.42f);
                    glow.intensity = 1.4f;
                    glow.range = 3.2f;
                    glow.shadows = LightShadows.None;
                }
            }

            // ковёр лежит на полу — тень от него не нужна
            if (rug != null)
            {
                // Only active renderers of the rug are changed.
                foreach (var r in rug.GetComponentsInChildren<Renderer>())
                {
                    r.shadowCastingMode = ShadowCastingMode.Off;
                }
            }
        }

        GameObject Furniture(string catalogId, Vector3 localPos, float yaw)
        {
            // Prefabs are looked up by id under the furniture resources folder; a missing one
            // gives null.
            var source = Resources.Load<GameObject>("RalteVio/Furniture/Furniture_" + catalogId);
            if (source == null) return null;
            // Furniture keeps its lights; BuildFurniture decides how the lamp uses them.
            var copy = VisualCopy(source, true);
            copy.name = "Menu_" + catalogId;
            copy.transform.SetParent(root, false);
            copy.transform.localPosition = localPos;
            copy.transform.localRotation = Quaternion.Euler(0f, yaw, 0f);
            return copy;
        }

        static Bounds Bounds(GameObject go)
        {
            var renderers = go.GetComponentsInChildren<Renderer>();
            // An object without renderers yields zero-size bounds at its pivot, so the snap moves
            // the pivot itself to the wall.
            if (renderers.Length == 0) return new Bounds(go.transform.position, Vector3.zero);
            var b = renderers[0].bounds;
            for (int i = 1; i < renderers.Length; i++) b.Encapsulate(renderers[i].bounds);
            return b;
        }

        // прижать к задней стене с небольшим зазором
        void AgainstBackWall(GameObject go)
        {
            if (go == null) return;
            var b = Bounds(go);
            // World z of the back wall minus a 4 cm gap; with the root at z = 400 that is 402.46,
            // and the object shifts until its bounds' max z reaches it.
            float target = root.position.z + WallZ - 0.04f;
            go.transform.position += new Vector3(0f, 0f, target - b.max.z);
        }

        // прижать к левой стене с небольшим зазором
        void AgainstLeftWall(GameObject go)
        {
            if (go == null) return;
            var b = Bounds(go);
            // World x of the left wall plus a 6 cm gap, 397.56 with the root at x = 400; the
            // object's min x is moved there.
            float target = root.position.x + WallX + 0.06f;
            go.transform.position += new Vector3(target - b.min.x, 0f, 0f);
        }

        /// <summary>Визуальная копия префаба без сетевой части, игровых скриптов и коллайдеров.</summary>
        static GameObject VisualCopy(GameObject source, bool keepLights)
        {
            // Instantiating under an inactive parent keeps the copy's scripts from waking before
            // they are stripped.
            var holder = new GameObject("MenuCopyHolder");
            holder.SetActive(false);
            var copy = Instantiate(source, holder.transform);

            foreach (var nb in copy.GetComponentsInChildren<NetworkBehaviour>(true))
                DestroyImmediate(nb);
            foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // сетевые и игровые скрипты копии не нужны
                if (mb == null) continue;
                var type = mb.GetType();
                // Anything whose type name starts with NetworkTransform or whose namespace starts
                // with RalteVio is removed, so game scripts written in this namespace never run
                // on the menu copy; components from other namespaces stay.
                if (type.Name.StartsWith("NetworkTransform") || (type.Namespace?.StartsWith("RalteVio") ?? false))
                    DestroyImmediate(mb);
            }
            // NetworkObjects go after the behaviours and scripts have been removed.
            foreach (var no in copy.GetComponentsInChildren<NetworkObject>(true))
                DestroyImmediate(no);
            foreach (var col in copy.GetComponentsInChildren<Collider>(true))
                DestroyImmediate(col);
            if (!keepLights)
            {
                // Lights are only disabled, not removed.
                foreach (var l in copy.GetComponentsInChildren<Light>(true)) l.enabled = false;
            }

            // Detached to the scene root, keeping local values, before the holder is destroyed;
            // only then is the copy activated, so only the components left wake up.
            copy.transform.SetParent(null, false);
            Destroy(holder);
            copy.SetActive(true);
            return copy;
        }
    }
}
