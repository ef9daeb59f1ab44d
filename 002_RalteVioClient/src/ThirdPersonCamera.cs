/*
 * Drives the local player's camera every LateUpdate. With no local avatar it drifts to a fixed
 * overview. Otherwise it orbits a smoothed pivot above the avatar's feet and fits that orbit under
 * the room ceiling. When something blocks the view, the camera first raises its pitch and slides
 * over a shoulder, and only then pulls in. It can blend toward a first-person eye or a top-down
 * furniture-editor view. Each frame, input is read first, then pitch and distance are solved,
 * first person is blended over that result, and finally the transform is written while walls,
 * openings and avatars in the way are faded or hidden. Every renderer change is recorded so that
 * OnDisable, losing the avatar, or leaving a mode can undo it.
 */
using System;
using System.Collections.Generic;
using RalteVio.Net;
using RalteVio.Net.Apartment;
using RalteVio.Shared.Apartment;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace RalteVio.Client
{
    /// <summary>
    /// The Camera on this object has its near clip plane and culling mask changed while in first
    /// person, so it must be present.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public sealed class ThirdPersonCamera : MonoBehaviour
    {
        /// <summary>
        /// Degrees per pixel of mouse delta, shared by orbit, first-person look and editor orbit;
        /// with 0.15, a 100-pixel horizontal move turns yaw by 15 degrees.
        /// </summary>
        public float sensitivity = 0.15f;
        /// <summary>
        /// Lower bound of the wheel zoom; scrolling up while within 0.01 m of it switches to first
        /// person instead of zooming.
        /// </summary>
        public float minDistance = 1.5f;
        /// <summary>
        /// Upper bound of the wheel zoom; it also caps the distance that a suspended first person
        /// falls back to.
        /// </summary>
        public float maxDistance = 5f;
        /// <summary>
        /// Added to the avatar root as a plain world offset to form the pivot target; unlike the
        /// head-centre fields, it is not multiplied by the avatar's scale.
        /// </summary>
        public float headHeight = 1.55f;
        /// <summary>
        /// Radius of the sphere cast in HardReach; UpdateOccluders adds 0.06 m to it for the
        /// overlap test around the camera.
        /// </summary>
        public float collisionRadius = 0.2f;
        /// <summary>
        /// Lower clamp for the orbit pitch set by the mouse or by SetOrbit.
        /// </summary>
        public float minPitch = -25f;
        /// <summary>
        /// Upper clamp for the orbit pitch; it also takes part in the cap on the lifted view pitch
        /// together with autoLiftPitchCap.
        /// </summary>
        public float maxPitch = 70f;
        /// <summary>
        /// World point the camera eases toward while there is no local avatar.
        /// </summary>
        public Vector3 overviewPosition = new Vector3(0f, 9f, -11f);
        /// <summary>
        /// World point the overview camera turns to face.
        /// </summary>
        public Vector3 overviewLookAt = new Vector3(0f, 0f, 0f);

        // ---- потолок и стены: code-world ----------------------------------
        [Header("Потолок и стены (code-world)")]
        [Tooltip("Слои, с которыми сталкивается камера (SphereCast). Триггеры не учитываются.")]
        public LayerMask collisionMask = -1;

        /// <summary>
        /// Subtracted from the ceiling height under the avatar to get maxCameraY; for example, a
        /// 2.7 m ceiling gives a camera limit of 2.55 m.
        /// </summary>
        [Tooltip("Камера не выше потолка комнаты минус это расстояние, м.")]
        public float ceilingClearance = 0.15f;

        /// <summary>
        /// Passed straight to CameraCeilingMath.Fit as the share of the wanted distance kept before
        /// the pitch is lowered.
        /// </summary>
        [Tooltip("У низкого потолка камера приближается не ближе этой доли желаемой "
            + "дистанции, дальше — опускает pitch.")]
        [Range(0.2f, 1f)]
        public float ceilingKeepFraction = 0.6f;

        /// <summary>
        /// When false, UpdateOccluders restores every faded renderer each frame and collects
        /// nothing.
        /// </summary>
        [Tooltip("Стены между камерой и игроком — полупрозрачные (или скрытые).")]
        public bool fadeOccludingWalls = true;

        /// <summary>
        /// Target alpha handed to WallFader.Tick for renderers collected this frame.
        /// </summary>
        [Range(0f, 1f)]
        public float fadeAlpha = 0.22f;

        /// <summary>
        /// Fade duration handed to WallFader.Tick together with the unscaled frame time.
        /// </summary>
        [Tooltip("Секунды на появление/исчезновение стены.")]
        public float fadeSeconds = 0.18f;

        // ---- аватары -----------------------------------------------------
        [Header("Аватары (fix-integ3)")]
        [Tooltip("Ближе этого к голове камера не подходит даже у стены/мебели "
            + "(стена тогда полупрозрачна), м.")]
        public float minFollowDistance = 0.6f;

        /// <summary>
        /// When false, UpdateAvatarVisibility shows every avatar it had hidden and performs no
        /// tests.
        /// </summary>
        [Tooltip("Аватар (свой или чужой), в который почти упирается камера "
            + "или который загораживает голову, — скрывается.")]
        public bool hideOccludingAvatars = true;

        /// <summary>
        /// Acts as a floor on the avatar capsule radius: the test radius is the larger of the
        /// CharacterController radius and this value.
        /// </summary>
        [Tooltip("Радиус «видимой» капсулы аватара (голова Tripo шире капсулы "
            + "CharacterController), м.")]
        public float avatarVisualRadius = 0.3f;

        // ---- упор и проёмы ------------------------------------------------
        [Header("Упор и проёмы (fix-cam2)")]
        [Tooltip("При упоре камера сначала поднимается (pitch растёт до этого "
            + "числа градусов), и только потом приближается.")]
        public float autoLiftMaxDegrees = 62f;

        /// <summary>
        /// Measured from the player's feet to the top of the collider bounds; hits on such
        /// furniture do not shorten the camera reach in HardReach. A value of zero or less turns
        /// this off.
        /// </summary>
        [Tooltip("Мебель ниже этого (верх коллайдера над полом под игроком, м) "
            + "камеру не прижимает — только становится полупрозрачной.")]
        public float lowFurnitureHeight = 1.2f;

        [Tooltip("Ради того, чтобы не смотреть сквозь низкую мебель, камера "
            + "поднимается не больше чем на столько градусов.")]
        public float lowFurnitureMaxLift = 16f;

        /// <summary>
        /// Floored at 0.1 m in ShouldHideAvatar and added to the visual radius to form the hide
        /// threshold for other avatars.
        /// </summary>
        [Tooltip("Чужой аватар, до «видимой» капсулы которого от камеры меньше "
            + "этого, скрывается, м.")]
        public float otherAvatarHideDistance = 0.5f;

        /// <summary>
        /// Floored at 0.1 m in ShouldHideAvatar, so any setting below 0.1 acts as 0.1.
        /// </summary>
        [Tooltip("Свой аватар скрывается, если камера ближе этого к его "
            + "«видимой» капсуле, м.")]
        public float selfAvatarHideDistance = 0.12f;

        /// <summary>
        /// Radius around the camera for the door and window fade in CollectOpenings; negative
        /// values act as zero.
        /// </summary>
        [Tooltip("Створки/рамы дверей и окон кита ближе этого к камере — "
            + "полупрозрачны, м (створки — ещё и между камерой и головой).")]
        public float openingFadeDistance = 0.5f;

        // ---- голова и теснота ---------------------------------------------
        [Header("Голова и теснота (fix-w2)")]
        [Tooltip("Подъём при упоре — не выше этого наклона, градусы "
            + "(почти сверху, под потолком).")]
        public float autoLiftPitchCap = 80f;

        /// <summary>
        /// Multiplied by the avatar's height scale before being passed to framing; negative values
        /// act as zero.
        /// </summary>
        [Tooltip("Сдвиг «через плечо» при упоре, м (0 — выключить).")]
        public float shoulderOffset = 0.38f;

        /// <summary>
        /// Multiplied by the avatar's height scale and added above the Head bone in HeadCenterOf.
        /// </summary>
        [Tooltip("Центр головы с волосами над костью Head, м (Tripo v2: кость 0,89 м, волосы до 1,50 м).")]
        public float headCenterAboveBone = 0.25f;

        /// <summary>
        /// Multiplied by the avatar's height scale and used as the head centre above the root when
        /// no cached Head bone exists.
        /// </summary>
        [Tooltip("Центр головы над ногами, если кости Head нет, м.")]
        public float headCenterHeight = 1.14f;

        /// <summary>
        /// Scaled by avatar height and passed as HeadKeepOut to CameraFramingMath.MinAllowed, which
        /// bounds how close the camera may get.
        /// </summary>
        [Tooltip("Радиус головы с волосами и запас: ближе к центру головы камера не встаёт, м.")]
        public float headKeepOut = 0.56f;

        /// <summary>
        /// Scaled by avatar height into ComfortDistance; UpdateCloseHead divides the scaled value
        /// by this field to recover the scale.
        /// </summary>
        [Tooltip("Дальше этого от центра головы голова кадр не загораживает; "
            + "ближе — если камеру придвинуло препятствие, голова скрывается, м.")]
        public float headComfortDistance = 0.9f;

        /// <summary>
        /// Scaled the same way as headComfortDistance and passed to HideHead as the hard hide
        /// radius.
        /// </summary>
        [Tooltip("Ближе этого к центру головы своя голова скрывается всегда, м.")]
        public float headHideDistance = 0.55f;

        // ---- вид от первого лица (first-person) ---------------------------
        [Header("Вид от первого лица (first-person)")]
        [Tooltip("Секунды перехода между третьим и первым лицом.")]
        public float firstPersonBlendSeconds = 0.3f;
        /// <summary>
        /// Lower pitch clamp for mouse look in first person and for SetLook.
        /// </summary>
        public float firstPersonMinPitch = -80f;
        /// <summary>
        /// Upper pitch clamp for mouse look in first person and for SetLook.
        /// </summary>
        public float firstPersonMaxPitch = 80f;

        /// <summary>
        /// ApplyCameraForFirstPerson takes the smaller of this and the captured original near
        /// plane, so it can only lower the near plane, never raise it.
        /// </summary>
        [Tooltip("Ближняя плоскость отсечения в первом лице.")]
        public float firstPersonNearClip = 0.05f;

        /// <summary>
        /// Used only without a Head bone; ComputeEye subtracts eyeUp here and adds it back later,
        /// so the final eye sits at this height times scale.
        /// </summary>
        [Tooltip("Высота глаз над ногами, если у модели нет кости Head, м.")]
        public float firstPersonEyeHeight = 1.0f;

        /// <summary>
        /// ComputeEye limits the eye's horizontal offset from the avatar axis to the scaled
        /// controller radius minus this value, but never below 0.03 m.
        /// </summary>
        [Tooltip("Камера не дальше от оси персонажа, чем радиус капсулы минус "
            + "это, м (не заходить в стену).")]
        public float firstPersonWallMargin = 0.07f;

        /// <summary>
        /// Used by EffectiveTargetDistance only while first person is wanted but suspended by Clip
        /// or Seat.
        /// </summary>
        [Tooltip("Дистанция третьего лица на время эмоции/посадки, если до "
            + "этого камера была приближена до упора, м.")]
        public float firstPersonSuspendDistance = 2.4f;

        /// <summary>true — вид от первого лица (своё тело скрыто).</summary>
        public static bool FirstPersonView { get; private set; }

        /// <summary>Выбранный пользователем вид; в диалогах которые блокируют
        /// ввод, он остаётся прежним.</summary>
        public static bool FirstPersonSelected { get; private set; }

        /// <summary>
        /// The user's requested mode. It can stay true while first person is suspended and the
        /// camera is actually in third person.
        /// </summary>
        private bool fpWanted;
        /// <summary>
        /// Raw blend progress from 0 to 1. It moves linearly, and SmoothStep is applied wherever it
        /// is read.
        /// </summary>
        private float fpBlend;
        /// <summary>
        /// First-person pitch, kept apart from the orbit pitch so that switching modes does not
        /// disturb the third-person angle.
        /// </summary>
        private float fpPitch;
        /// <summary>
        /// Starts at -10 so that CanWheelSwitch allows a wheel switch on the very first frames.
        /// </summary>
        private float lastModeSwitch = -10f;
        /// <summary>
        /// Recomputed every frame by EvaluateSuspend before any input is read.
        /// </summary>
        private FpSuspend fpSuspend;
        /// <summary>
        /// Mode applied when the avatar first appears; defaultApplied records that
        /// SetDefaultFirstPerson has been called at least once.
        /// </summary>
        private bool defaultFirstPerson;
        private bool defaultApplied;
        /// <summary>
        /// Unscaled time until which EvaluateSuspend reports Clip after a local emote.
        /// </summary>
        private float clipHoldUntil;
        /// <summary>
        /// Cache key: the head bone, animator driver, view and body below are looked up again
        /// whenever the avatar changes.
        /// </summary>
        private PlayerAvatar fpAvatar;
        private Transform fpHead;
        private AvatarAnimatorDriver fpDriver;
        private ModularAvatarView fpView;
        private FirstPersonBody fpBody;
        /// <summary>
        /// Appearance key of the last eye calibration; eyeUp starts at -1 to mark that no
        /// calibration has been done yet.
        /// </summary>
        private string eyeKey;
        private float eyeUp = -1f;
        private float eyeForward;
        /// <summary>
        /// SmoothDamp state for the eye; eyeInit false makes the next ComputeEye snap to the target
        /// instead of gliding toward it.
        /// </summary>
        private Vector3 eyeSmoothed;
        private Vector3 eyeVelocity;
        private bool eyeInit;
        private Camera fpCamera;
        /// <summary>
        /// -1 means the camera's own near plane has not been captured yet; it is captured once, on
        /// the first call.
        /// </summary>
        private float originalNear = -1f;
        /// <summary>
        /// Set only when ApplyCameraForFirstPerson removed the body layer bit itself, so a bit the
        /// scene had already excluded is never added back.
        /// </summary>
        private bool layerRemoved;

        // Владельцы, которым нужен свободный курсор: пока есть хоть один,
        // первое лицо курсор не захватывает.
        private static readonly HashSet<object> freeCursorOwners = new HashSet<object>();
        /// <summary>
        /// True while the first-person code owns the cursor lock; SetOrbiting then leaves the
        /// cursor alone.
        /// </summary>
        private bool fpCursorOwned;
        /// <summary>
        /// Whether the first-person code actually locked the cursor this frame. Alt or an open
        /// window leaves ownership but unlocks it.
        /// </summary>
        private bool cursorLockedByFp;

        /// <summary>
        /// Registers or removes a caller that needs a visible cursor; while any caller is
        /// registered, CursorWindowOpen is true and first person does not lock. Adding the same
        /// owner twice keeps one entry, and a null owner is ignored.
        /// </summary>
        public static void SetCursorFree(object owner, bool free)
        {
            if (owner == null)
            {
                return;
            }
            if (free)
            {
                freeCursorOwners.Add(owner);
            }
            else
            {
                freeCursorOwners.Remove(owner);
            }
        }
        /// <summary>
        /// Created lazily by EnsureCrosshair the first time first person becomes active with a
        /// locked cursor.
        /// </summary>
        private UnityEngine.UI.Image crosshair;

        public bool FirstPersonWanted { get { return fpWanted; } }
        /// <summary>
        /// Eased blend; for example, raw progress 0.5 stays 0.5, while 0.25 becomes about 0.156.
        /// </summary>
        public float FirstPersonAmount { get { return Mathf.SmoothStep(0f, 1f, fpBlend); } }
        /// <summary>
        /// Updated only while the first-person blend is visible or first person is the target.
        /// </summary>
        public Vector3 FirstPersonEyePosition { get; private set; }
        public FirstPersonBody LocalFirstPersonBody { get { return fpBody; } }
        public bool FirstPersonCursorLocked { get { return cursorLockedByFp; } }
        public float FirstPersonPitch { get { return fpPitch; } }

        /// <summary>
        /// Does nothing if the mode is unchanged. It stamps the switch time for the wheel debounce.
        /// On entry, the first-person pitch comes from the orbit pitch minus 15, clamped to ±20:
        /// orbit 18 gives 3, and orbit 60 gives 20.
        /// </summary>
        public void SetFirstPerson(bool on)
        {
            if (fpWanted == on)
            {
                return;
            }
            fpWanted = on;
            lastModeSwitch = Time.unscaledTime;
            if (on)
            {
                fpPitch = Mathf.Clamp(pitch - 15f, -20f, 20f);
            }
            Debug.Log("[Cozy] camera: " + (on ? "first person" : "third person"));
        }

        public void ToggleFirstPerson()
        {
            SetFirstPerson(!fpWanted);
        }

        /// <summary>
        /// Sets the yaw shared by both modes, wrapped into 0–360 so that -30 becomes 330, together
        /// with the first-person pitch; the orbit pitch is left untouched.
        /// </summary>
        public void SetLook(float yawDegrees, float pitchDegrees)
        {
            yaw = Mathf.Repeat(yawDegrees, 360f);
            fpPitch = Mathf.Clamp(pitchDegrees, firstPersonMinPitch, firstPersonMaxPitch);
        }

        /// <summary>
        /// The first call only records the default, which FirstPersonOnSpawn later applies. A later
        /// call that changes the value also switches the live mode right away, but only once a
        /// pivot exists.
        /// </summary>
        public void SetDefaultFirstPerson(bool on)
        {
            bool apply = defaultApplied && defaultFirstPerson != on;
            defaultFirstPerson = on;
            defaultApplied = true;
            if (apply && hasPivot)
            {
                SetFirstPerson(on);
            }
        }

        /// <summary>
        /// Paired with the unsubscribe in FirstPersonDisable, which OnDisable calls.
        /// </summary>
        private void OnEnable()
        {
            PlayerAvatar.EmotePlayed += OnFirstPersonEmote;
        }

        /// <summary>
        /// Ignores emotes from other avatars. For the local one it holds the Clip suspension for
        /// 0.5 s when the driver has a social layer and for 2.5 s otherwise, so first person yields
        /// to third person while the emote plays.
        /// </summary>
        private void OnFirstPersonEmote(PlayerAvatar who, int emoteId)
        {
            if (who == null || who != PlayerAvatar.Local)
            {
                return;
            }
            bool social = fpDriver != null && fpDriver.HasSocialLayer;
            clipHoldUntil = Time.unscaledTime + (social ? 0.5f : 2.5f);
        }

        /// <summary>
        /// Called from OnDisable: it stops listening for emotes and restores the body, camera
        /// settings and cursor.
        /// </summary>
        private void FirstPersonDisable()
        {
            PlayerAvatar.EmotePlayed -= OnFirstPersonEmote;
            FirstPersonReset();
        }

        /// <summary>
        /// The crosshair lives on its own canvas object, which is destroyed with it.
        /// </summary>
        private void FirstPersonDestroy()
        {
            if (crosshair != null)
            {
                Destroy(crosshair.canvas.gameObject);
            }
        }

        /// <summary>
        /// Returns everything first person changed: the body is shown, the near plane and culling
        /// mask are restored, the cursor is released if owned, and both static flags are cleared.
        /// fpWanted is kept.
        /// </summary>
        private void FirstPersonReset()
        {
            fpBlend = 0f;
            fpSuspend = FpSuspend.None;
            eyeInit = false;
            if (fpBody != null)
            {
                fpBody.SetHidden(false);
            }
            ApplyCameraForFirstPerson(false);
            ReleaseCursor();
            if (crosshair != null)
            {
                crosshair.enabled = false;
            }
            FirstPersonView = false;
            FirstPersonSelected = false;
        }

        /// <summary>
        /// Runs once when the pivot is first set. It starts fully in the default mode with no blend
        /// and a level first-person pitch.
        /// </summary>
        private void FirstPersonOnSpawn(PlayerAvatar avatar)
        {
            fpWanted = defaultFirstPerson;
            fpBlend = fpWanted ? 1f : 0f;
            fpPitch = 0f;
            eyeInit = false;
        }

        /// <summary>Перед вводом: переключатель вида, кость головы,
        /// подавления.</summary>
        private void FirstPersonPreInput(PlayerAvatar avatar)
        {
            // On a new avatar it searches the hierarchy depth-first for a transform named "Head",
            // adds a FirstPersonBody if none exists, and clears the calibration so the eye is
            // measured again.
            if (fpAvatar != avatar)
            {
                fpAvatar = avatar;
                fpHead = FindDeep(avatar.transform, "Head");
                fpDriver = avatar.GetComponent<AvatarAnimatorDriver>();
                fpView = null;
                eyeKey = null;
                eyeInit = false;
                fpBody = avatar.GetComponent<FirstPersonBody>();
                if (fpBody == null)
                {
                    fpBody = avatar.gameObject.AddComponent<FirstPersonBody>();
                }
            }
            // ModularAvatarView is looked up every frame until it is found, because it may be
            // added after the avatar is.
            if (fpView == null)
            {
                fpView = avatar.GetComponent<ModularAvatarView>();
            }

            // The suspension must be known before the toggle and before UpdateCursor, since both
            // depend on it.
            fpSuspend = EvaluateSuspend(avatar);

            Keyboard keyboard = Keyboard.current;
            // V toggles the wanted mode unless input is blocked, a text field has focus, or the
            // furniture editor is open.
            if (keyboard != null && keyboard.vKey.wasPressedThisFrame
                && !InputBlocked && !UiFactory.IsTyping() && !FurnitureEditor.IsEditing)
            {
                ToggleFirstPerson();
            }
            // Published every frame, so it mirrors the user's choice even while first person is
            // suspended.
            FirstPersonSelected = fpWanted;

            // Updating the cursor here, before input is read, lets ReadFirstPersonInput see this
            // frame's lock state.
            UpdateCursor(keyboard);
        }

        /// <summary>
        /// Checks run in priority order and the first match wins. Editor covers the edit view. Seat
        /// covers sitting, getting up, the appearance panel and bed actions. Clip covers movement
        /// locks, pairs, loop emotes, other driver actions and the emote hold. Under Clip the
        /// cursor stays locked; under Seat and Editor it is released.
        /// </summary>
        private FpSuspend EvaluateSuspend(PlayerAvatar a)
        {
            if (editMode || FurnitureEditor.IsEditing)
            {
                return FpSuspend.Editor;
            }
            if (a.IsSeated || a.Social.Value.GettingUp)
            {
                return FpSuspend.Seat;
            }
            if (AppearanceOpen())
            {
                return FpSuspend.Seat;
            }
            if (a.IsMovementLocked || a.IsInPair || a.Social.Value.LoopEmote != 0)
            {
                return FpSuspend.Clip;
            }
            if (fpDriver != null && fpDriver.CurrentActionKind != AvatarAnimatorDriver.ActionKind.None)
            {
                return fpDriver.CurrentActionKind == AvatarAnimatorDriver.ActionKind.Bed
                    ? FpSuspend.Seat : FpSuspend.Clip;
            }
            if (Time.unscaledTime < clipHoldUntil)
            {
                return FpSuspend.Clip;
            }
            return FpSuspend.None;
        }

        /// <summary>На время эмоции/посадки при выбранном первом лице третье лицо
        /// держится не ближе firstPersonSuspendDistance.</summary>
        private float EffectiveTargetDistance()
        {
            // For example, with targetDistance 1.5, suspend distance 2.4 and maxDistance 5 the
            // result is 2.4, while a targetDistance of 3.5 stays 3.5. targetDistance itself is not
            // changed, so the zoom returns once the suspension ends.
            if (fpWanted && (fpSuspend == FpSuspend.Clip || fpSuspend == FpSuspend.Seat))
            {
                return Mathf.Max(targetDistance,
                    Mathf.Min(firstPersonSuspendDistance, maxDistance));
            }
            return targetDistance;
        }

        private bool CanWheelSwitch()
        {
            // A 0.35 s debounce keeps one scroll gesture from switching into first person and
            // straight back out.
            return Time.unscaledTime - lastModeSwitch > 0.35f;
        }

        private bool FirstPersonActiveTarget
        {
            // True only when first person is wanted and nothing suspends it; this drives the
            // blend, the input path and the look RPC.
            get { return fpWanted && fpSuspend == FpSuspend.None; }
        }

        private bool FirstPersonMouseLook
        {
            // Under a Clip suspension the cursor stays locked, so ReadInput treats this as a held
            // orbit button.
            get { return fpCursorOwned && cursorLockedByFp; }
        }

        /// <summary>Мышь в первом лице поворачивает взгляд, колесо вниз
        /// возвращает третье лицо; false — первое лицо не активно.</summary>
        private bool ReadFirstPersonInput()
        {
            // A false return tells LateUpdate to run the normal orbit input instead.
            if (!FirstPersonActiveTarget)
            {
                return false;
            }
            // Orbiting is cleared so that no third-person cursor state carries over.
            SetOrbiting(false);

            Mouse mouse = Mouse.current;
            // The method still returns true when input cannot be read, which keeps the orbit code
            // from running while first person is active.
            if (mouse == null || InputBlocked || UiFactory.IsTyping() || !cursorLockedByFp)
            {
                return true;
            }
            Vector2 delta = mouse.delta.ReadValue();
            if (GameSettings.InvertY)
            {
                delta.y = -delta.y;
            }
            // Positive y delta, meaning the mouse moves up, lowers the pitch value, which tilts
            // the view upward.
            yaw = Mathf.Repeat(yaw + delta.x * sensitivity, 360f);
            fpPitch = Mathf.Clamp(fpPitch - delta.y * sensitivity,
                firstPersonMinPitch, firstPersonMaxPitch);
            // Only scrolling down, past a small threshold and outside the debounce, leaves first
            // person.
            if (mouse.scroll.ReadValue().y < -0.01f && CanWheelSwitch())
            {
                SetFirstPerson(false);
            }
            return true;
        }

        /// <summary>Колесо вверх у минимальной дистанции = «в первое лицо».</summary>
        private bool WheelToFirstPerson(float scroll)
        {
            // Only an upward scroll qualifies, and only when first person is not already wanted
            // and nothing suspends it.
            if (scroll <= 0.01f || fpWanted || fpSuspend != FpSuspend.None)
            {
                return false;
            }
            // The camera must already be zoomed fully in, within 0.01 m of minDistance. A true
            // return tells ReadInput not to apply the scroll as zoom.
            if (targetDistance > minDistance + 0.01f || !CanWheelSwitch())
            {
                return false;
            }
            SetFirstPerson(true);
            return true;
        }

        private void ApplyFirstPerson(PlayerAvatar avatar, ref Vector3 position, ref Quaternion rotation)
        {
            // Blend speed per frame; at 0.3 s and 60 fps each step is about 0.056, so a full
            // switch takes about 18 frames. Durations under 0.01 s jump straight to the target.
            float step = firstPersonBlendSeconds > 0.01f
                ? Time.unscaledDeltaTime / firstPersonBlendSeconds : 1f;
            fpBlend = Mathf.MoveTowards(fpBlend, FirstPersonActiveTarget ? 1f : 0f, step);
            float amount = Mathf.SmoothStep(0f, 1f, fpBlend);

            // The eye is computed only while it affects the frame; otherwise the smoothing is
            // reset so the next entry starts at the current eye.
            if (amount > 0f || FirstPersonActiveTarget)
            {
                Vector3 eye = ComputeEye(avatar);
                FirstPersonEyePosition = eye;
                // Position and rotation are interpolated from the third-person result passed in by
                // reference, so the third-person solve must run first.
                position = Vector3.Lerp(position, eye, amount);
                rotation = Quaternion.Slerp(rotation,
                    Quaternion.Euler(fpPitch, yaw, 0f), amount);
            }
            else
            {
                eyeInit = false;
            }

            // Past the halfway point of the eased blend, first person counts as active for body
            // hiding and the static flag.
            bool active = amount >= 0.5f;
            FirstPersonView = active;
            // Тело скрыто в первом лице, а в третьем — когда камера упёрлась
            // в голову.
            bool hideBody = active || (closeHeadHidden && amount < 0.5f);
            if (fpBody != null)
            {
                fpBody.SetHidden(hideBody);
            }
            ApplyCameraForFirstPerson(hideBody);

            // The crosshair is touched only if it already exists or is needed now, and it shows
            // only when the blend is nearly complete with a locked cursor.
            if (crosshair != null || (active && cursorLockedByFp))
            {
                EnsureCrosshair();
                crosshair.enabled = active && amount > 0.9f && cursorLockedByFp;
            }

            // The look state is sent from the target, not the blend, so other players see the
            // change as soon as it is requested.
            SendLook(avatar, FirstPersonActiveTarget);
        }

        /// <summary>
        /// Returns the world eye point. It smooths the head bone, adds the calibrated up and
        /// forward offsets along the camera yaw, keeps the result from entering walls, and caps it
        /// below the ceiling.
        /// </summary>
        private Vector3 ComputeEye(PlayerAvatar avatar)
        {
            Calibrate(avatar);
            // The avatar's world Y scale, floored at 0.1, scales every proportional offset.
            float height = Mathf.Max(0.1f, avatar.transform.lossyScale.y);
            Vector3 root = avatar.transform.position;
            Vector3 targetEye = fpHead != null
                ? fpHead.position
                : root + Vector3.up * (firstPersonEyeHeight * height - eyeUp);

            // The first sample after a reset snaps to the target, so the camera does not glide in
            // from an old position.
            if (!eyeInit)
            {
                eyeSmoothed = targetEye;
                eyeVelocity = Vector3.zero;
                eyeInit = true;
            }
            // The 0.05 s SmoothDamp runs on unscaled time, so it keeps working when the time scale
            // is 0.
            eyeSmoothed = Vector3.SmoothDamp(eyeSmoothed, targetEye,
                ref eyeVelocity, 0.05f, float.PositiveInfinity, Time.unscaledDeltaTime);
            // Резкий скачок кости (посадка, подъём) — сброс, без проезда камеры через лицо.
            if ((eyeSmoothed - targetEye).sqrMagnitude > 0.25f)
            {
                eyeSmoothed = targetEye;
                eyeVelocity = Vector3.zero;
            }

            // The forward offset follows the camera yaw rather than the body facing, so the eye
            // always sits in front of the face in the view direction.
            Quaternion yawRotation = Quaternion.Euler(0f, yaw, 0f);
            Vector3 eye = eyeSmoothed + Vector3.up * eyeUp + yawRotation * Vector3.forward * eyeForward;

            // Не внутри стены: луч ось → глаз ограничивает сдвиг вперёд.
            CharacterController cc = avatar.Controller;
            // The controller radius is multiplied by the larger horizontal scale; with no
            // controller, 0.2 m is used.
            float radius = cc != null
                ? cc.radius * Mathf.Max(avatar.transform.lossyScale.x, avatar.transform.lossyScale.z)
                : 0.2f;
            // For example, a radius of 0.3 and a margin of 0.07 allow at most 0.23 m of horizontal
            // offset from the avatar axis.
            float maxForward = Mathf.Max(0.03f, radius - firstPersonWallMargin);
            Vector3 offset = eye - root;
            offset.y = 0f;
            if (offset.magnitude > maxForward)
            {
                offset = offset.normalized * maxForward;
            }
            // The cast starts on the avatar axis at eye height and goes outward, so a wall between
            // the axis and the eye shortens the offset.
            Vector3 centre = new Vector3(root.x, eye.y, root.z);
            float want = offset.magnitude;
            if (want > 0.001f)
            {
                Vector3 dir = offset / want;
                // A 0.06 m sphere is cast. The avatar's own colliders, other avatars and hits that
                // start overlapped are skipped, and each real hit trims the offset to its distance
                // minus 0.02 m.
                int count = Physics.SphereCastNonAlloc(
                    centre, 0.06f, dir, hits, want, collisionMask,
                    QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    Collider col = hits[i].collider;
                    if (col == null || col.transform.IsChildOf(avatar.transform)
                        || IsAvatarCollider(col) || hits[i].distance <= 0f)
                    {
                        continue;
                    }
                    want = Mathf.Min(want, Mathf.Max(0f, hits[i].distance - 0.02f));
                }
                offset = dir * want;
            }
            eye = centre + offset;

            // Не выше потолка комнаты.
            float ceiling = ApartmentRuntime.CeilingHeightAt(root);
            if (eye.y > ceiling - 0.08f)
            {
                eye.y = ceiling - 0.08f;
            }
            return eye;
        }

        /// <summary>up/forward глаз калибруются по мешу век аватара (Face_Lids)
        /// относительно кости Head; без него — доли роста по умолчанию.</summary>
        private void Calibrate(PlayerAvatar avatar)
        {
            // Calibration is cached per appearance key; an avatar without a ModularAvatarView uses
            // the fixed key "static".
            string key = fpView != null ? fpView.AppliedKey : "static";
            // Same key and a calibration already present: nothing to do.
            if (key == eyeKey && eyeUp >= 0f)
            {
                return;
            }
            // Сборка внешности ещё идёт: прежняя калибровка не затирается.
            if (fpView != null && key == null && eyeUp >= 0f)
            {
                return;
            }
            float height = Mathf.Max(0.1f, avatar.transform.lossyScale.y);
            // Defaults for the eye offsets: 0.16 and 0.12 of the scale. They remain in effect when
            // there is no Head bone or no visible lids mesh.
            eyeUp = 0.16f * height;
            eyeForward = 0.12f * height;
            eyeKey = key;
            if (fpHead == null)
            {
                return;
            }
            SkinnedMeshRenderer lids = null;
            // The first active renderer named Face_Lids is used; inactive copies from other
            // outfits are skipped.
            foreach (SkinnedMeshRenderer candidate in avatar.GetComponentsInChildren<SkinnedMeshRenderer>())
            {
                if (candidate.name == "Face_Lids" && candidate.gameObject.activeInHierarchy)
                {
                    lids = candidate;
                    break;
                }
            }
            if (lids == null)
            {
                return;
            }
            Vector3 worldOffset = lids.bounds.center - fpHead.position;
            // The offset is rotated into the avatar's yaw-only frame, so up and forward are
            // measured relative to its facing.
            Vector3 local = Quaternion.Inverse(Quaternion.Euler(0f,
                avatar.transform.eulerAngles.y, 0f)) * worldOffset;
            // Clamped to 0.02–0.45 and 0–0.3 of the scale. For example, at scale 1 a local offset
            // of y 0.08 and z 0.05 gives up 0.08 and forward 0.07.
            eyeUp = Mathf.Clamp(local.y, 0.02f * height, 0.45f * height);
            eyeForward = Mathf.Clamp(local.z + 0.02f * height, 0f, 0.3f * height);
            Debug.Log("[Cozy] first-person eye calibrated up=" + eyeUp.ToString("F3")
                + " forward=" + eyeForward.ToString("F3") + " key=" + key);
        }

        /// <summary>
        /// Lowers the near plane and removes the FirstPersonBody layer from the culling mask while
        /// on; when off, it puts back the captured near plane and the layer bit, but only if this
        /// method removed it.
        /// </summary>
        private void ApplyCameraForFirstPerson(bool on)
        {
            if (fpCamera == null)
            {
                fpCamera = GetComponent<Camera>();
            }
            if (fpCamera == null)
            {
                return;
            }
            if (originalNear < 0f)
            {
                originalNear = fpCamera.nearClipPlane;
            }
            float near = on ? Mathf.Min(originalNear, firstPersonNearClip) : originalNear;
            if (!Mathf.Approximately(fpCamera.nearClipPlane, near))
            {
                fpCamera.nearClipPlane = near;
            }

            // Слой скрытого тела камера не рисует, пока тело скрыто.
            int layer = FirstPersonBody.LayerIndex;
            // A negative layer index means there is no body layer, so only the near plane is
            // handled.
            if (layer < 0)
            {
                return;
            }
            int bit = 1 << layer;
            if (on && (fpCamera.cullingMask & bit) != 0)
            {
                fpCamera.cullingMask &= ~bit;
                layerRemoved = true;
            }
            else if (!on && layerRemoved)
            {
                fpCamera.cullingMask |= bit;
                layerRemoved = false;
            }
        }

        /// <summary>
        /// Throttling state for the look RPC: the avatar last sent for, the last active flag, yaw,
        /// and send time.
        /// </summary>
        private PlayerAvatar lookSentFor;
        private bool lookSentActive;
        private float lookSentYaw;
        private float lookSentAt;

        /// <summary>
        /// Sends a state change at once. While active it sends yaw changes of at least 1 degree, no
        /// more than 15 times a second. While inactive it sends nothing more. After an avatar
        /// change the stored flag is inverted so the first call always sends.
        /// </summary>
        private void SendLook(PlayerAvatar avatar, bool active)
        {
            if (avatar == null || !avatar.IsSpawned)
            {
                return;
            }
            if (lookSentFor != avatar)
            {
                lookSentFor = avatar;
                lookSentActive = !active;
            }
            if (active == lookSentActive)
            {
                if (!active || Mathf.Abs(Mathf.DeltaAngle(lookSentYaw, yaw)) < 1f)
                {
                    return;
                }
                if (Time.unscaledTime - lookSentAt < 1f / 15f)
                {
                    return;
                }
            }
            avatar.FirstPersonLookRpc(active, yaw);
            lookSentActive = active;
            lookSentYaw = yaw;
            lookSentAt = Time.unscaledTime;
        }

        /// <summary>
        /// True when a text field, emote wheel, pair menu, furniture editor, registered free-cursor
        /// owner or the appearance panel needs a visible cursor.
        /// </summary>
        private bool CursorWindowOpen()
        {
            if (UiFactory.IsTyping() || EmoteWheel.IsOpen || PairActionUi.MenuOpen
                || FurnitureEditor.IsEditing || freeCursorOwners.Count > 0)
            {
                return true;
            }
            return AppearanceOpen();
        }

        private float nextPanelLookup;
        private AppearancePanel appearancePanel;

        /// <summary>
        /// While no panel has been found, the scene is searched at most once every 2 s. A found
        /// panel stays cached until it is destroyed.
        /// </summary>
        private bool AppearanceOpen()
        {
            if (appearancePanel == null && Time.unscaledTime >= nextPanelLookup)
            {
                nextPanelLookup = Time.unscaledTime + 2f;
                appearancePanel = UnityEngine.Object.FindAnyObjectByType<AppearancePanel>();
            }
            return appearancePanel != null && appearancePanel.Visible;
        }

        private void UpdateCursor(Keyboard keyboard)
        {
            // The cursor is owned only when first person is wanted and either unsuspended or under
            // Clip; Seat and Editor release it.
            if (!(fpWanted && (fpSuspend == FpSuspend.None || fpSuspend == FpSuspend.Clip)))
            {
                ReleaseCursor();
                return;
            }
            // While the application is unfocused the cursor is left as it is, so it is not
            // captured from another window.
            if (!Application.isFocused)
            {
                return;
            }
            if (!fpCursorOwned)
            {
                // The orbit flag is cleared on taking ownership, so a later SetOrbiting call sees
                // a real change after the cursor is released.
                fpCursorOwned = true;
                orbiting = false;
            }
            bool alt = keyboard != null
                && (keyboard.leftAltKey.isPressed || keyboard.rightAltKey.isPressed);
            // Holding Alt or having any cursor-needing window open unlocks the cursor without
            // giving up ownership.
            bool locked = !alt && !CursorWindowOpen();
            cursorLockedByFp = locked;
            if (locked)
            {
                // Cursor properties are written only when they differ from the wanted state.
                if (Cursor.lockState != CursorLockMode.Locked)
                {
                    Cursor.lockState = CursorLockMode.Locked;
                }
                if (Cursor.visible)
                {
                    Cursor.visible = false;
                }
            }
            else
            {
                // Окно / Alt: курсор нужен для кликов по интерфейсу.
                if (Cursor.lockState != CursorLockMode.None)
                {
                    Cursor.lockState = CursorLockMode.None;
                }
                if (!Cursor.visible)
                {
                    Cursor.visible = true;
                }
            }
        }

        /// <summary>
        /// Does nothing unless first person owns the cursor, so it never overrides a cursor locked
        /// by third-person orbiting.
        /// </summary>
        private void ReleaseCursor()
        {
            if (!fpCursorOwned)
            {
                return;
            }
            fpCursorOwned = false;
            cursorLockedByFp = false;
            orbiting = false;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        /// <summary>
        /// Builds a small centred dot on its own canvas; the canvas's GraphicRaycaster is removed
        /// and raycastTarget is off, so clicks pass through to the UI below.
        /// </summary>
        private void EnsureCrosshair()
        {
            if (crosshair != null)
            {
                return;
            }
            Canvas canvas = UiFactory.CreateCanvas("CozyCrosshair", 9);
            var raycaster = canvas.GetComponent<UnityEngine.UI.GraphicRaycaster>();
            if (raycaster != null)
            {
                Destroy(raycaster);
            }
            crosshair = UiFactory.CreatePanel("Dot", canvas.transform, new Color(1f, 0.97f, 0.92f, 0.9f));
            crosshair.sprite = UiKit.RoundedSmall;
            crosshair.raycastTarget = false;
            UiFactory.Place(crosshair.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(9f, 9f));
            var outline = crosshair.gameObject.AddComponent<UnityEngine.UI.Outline>();
            outline.effectColor = new Color(0f, 0f, 0f, 0.55f);
            outline.effectDistance = new Vector2(1.5f, -1.5f);
            crosshair.enabled = false;
        }

        // ---- режим просмотра для редактора мебели -------------------------
        [Header("Вид редактора мебели")]
        public float editPitch = 58f;
        public float editMinPitch = 30f;
        public float editMaxPitch = 88f;
        public float editMinDistance = 3f;
        public float editMaxDistance = 14f;
        /// <summary>
        /// Time for editBlend to go from 0 to 1 on unscaled time; values at or below 0.01 s switch
        /// instantly.
        /// </summary>
        public float editBlendSeconds = 0.6f;

        /// <summary>Включён ли вид редактора мебели.</summary>
        public bool EditView { get { return editMode; } }

        /// <summary>Высота потолка над аватаром в последнем тике LateUpdate
        /// (диагностика).</summary>
        public float LastCeilingHeight { get; private set; }

        /// <summary>
        /// Recomputed from the floor size each time the edit view is entered.
        /// </summary>
        private float editDistance = 8f;

        /// <summary>Включает вид редактора мебели: камера плавно уходит в вид
        /// сверху на пол комнаты.</summary>
        public void EnterEditView(Bounds floor)
        {
            // The floor bounds are refreshed on every call, even when already editing; they clamp
            // WASD panning and orient the cutaway.
            editFloor = floor;
            if (!editMode)
            {
                // Only the first call of an edit session sets the target, the yaw taken from the
                // current orbit yaw, the pitch and the distance.
                editTarget = new Vector3(floor.center.x, floor.max.y, floor.center.z);
                // Если прошлый переход ещё не закончился, pivot продолжает
                // движение с текущего места, без скачка.
                editPivot = editBlend > 0f ? editPivot : editTarget;
                editPivotVelocity = Vector3.zero;
                editYaw = yaw;
                editPitchCurrent = Mathf.Clamp(editPitch, editMinPitch, editMaxPitch);
                // Дистанция — чтобы развернуть планировку в кадре.
                float span = Mathf.Max(floor.size.x, floor.size.z);
                // The distance is 1.45 times the larger floor side: a 6 m floor gives 8.7 m, 12 m
                // gives 17.4 clamped to 14, and 1 m gives 1.45 raised to 3.
                editDistance = Mathf.Clamp(span * 1.45f, editMinDistance, editMaxDistance);
            }
            editMode = true;
        }

        /// <summary>Выход из вида редактора мебели.</summary>
        public void ExitEditView()
        {
            // Leaving is gradual: LateUpdate moves editBlend back to 0, and the cutaway is undone
            // once it reaches 0.
            if (!editMode)
            {
                return;
            }
            editMode = false;
            SetOrbiting(false);
        }

        /// <summary>
        /// editBlend 0 is pure third person and 1 is the full editor view; editPivot chases
        /// editTarget through SmoothDamp.
        /// </summary>
        private bool editMode;
        private float editBlend;
        private Bounds editFloor;
        private Vector3 editTarget;
        private Vector3 editPivot;
        private Vector3 editPivotVelocity;
        private float editYaw;
        private float editPitchCurrent;

        /// <summary>Текущий угол камеры по горизонтали.</summary>
        public float Yaw { get { return yaw; } }

        /// <summary>Блокирует орбиту, когда открыт интерфейс, ввод и т.д.</summary>
        public bool InputBlocked { get; set; }

        /// <summary>
        /// When true, the mouse always orbits without holding the right button.
        /// </summary>
        public bool orbitWithoutButton;

        /// <summary>
        /// pitch is the user's orbit pitch; currentPitch is what the camera uses after the ceiling
        /// fit and smoothing.
        /// </summary>
        private float yaw, pitch = 18f, currentPitch = 18f;
        /// <summary>
        /// targetDistance is the zoom the user chose; currentDistance is the distance actually used
        /// after collisions and smoothing.
        /// </summary>
        private float targetDistance = 3.5f, currentDistance = 3.5f;
        private float currentLift;
        /// <summary>
        /// The framing choice from the last frame, fed back through FramingInput as PrevLiftStep
        /// and PrevShift; the lift step is -1 when nothing obstructed.
        /// </summary>
        private int lastLiftStep = -1, lastShift;
        private float currentShift;
        private const int LiftSteps = 6;
        /// <summary>
        /// Set by UpdateCloseHead and cleared only after a 0.3 s hold, so the head does not
        /// flicker.
        /// </summary>
        private bool closeHeadHidden;
        private float closeHeadHoldUntil;
        private ICameraWorld worldAdapter;
        private Vector3 pivotVelocity;
        private Vector3 smoothedPivot;
        private bool hasPivot, orbiting;
        /// <summary>
        /// Shared buffers for the non-allocating casts; each query considers at most 16 hits.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[16];
        private readonly RaycastHit[] occluderHits = new RaycastHit[16];
        private readonly Collider[] nearColliders = new Collider[16];

        /// <summary>
        /// The starting yaw comes from the placed camera. Without an apartment template, a legacy
        /// ceiling collider is made sure of so ceiling lookups have something to hit.
        /// </summary>
        private void Start()
        {
            yaw = transform.eulerAngles.y;
            if (!ApartmentRuntime.HasTemplate)
            {
                ApartmentRuntime.EnsureLegacyCeilingCollider();
            }
        }

        /// <summary>
        /// Puts back cutaway renderers, faded walls, hidden avatars and first-person changes, so
        /// nothing stays hidden while the camera is off.
        /// </summary>
        private void OnDisable()
        {
            SetCutaway(false, false);
            fader.RestoreAll();
            ShowAllAvatars();
            FirstPersonDisable();
        }

        /// <summary>
        /// The fader and the crosshair canvas are released only on destroy, because they are reused
        /// across enable and disable.
        /// </summary>
        private void OnDestroy()
        {
            fader.Dispose();
            FirstPersonDestroy();
        }

        private void LateUpdate()
        {
            // Each frame runs in this order: the first-person pre-pass, input, pivot smoothing,
            // ceiling fit, obstruction framing, distance, head hiding, the first-person blend, and
            // then either the third-person write with fades or the editor blend.
            PlayerAvatar avatar = PlayerAvatar.Local;
            if (avatar == null)
            {
                // Своего аватара нет — общий вид на сцену.
                hasPivot = false;
                editMode = false;
                editBlend = 0f;
                SetCutaway(false, false);
                fader.RestoreAll();
                ShowAllAvatars();
                closeHeadHidden = false;
                FirstPersonReset();
                SetOrbiting(false);
                // An exponential approach at rate 3 per second moves about 4.9 percent of the way
                // each frame at 60 fps, whatever the frame rate.
                transform.position = Vector3.Lerp(transform.position, overviewPosition,
                    1f - Mathf.Exp(-3f * Time.deltaTime));
                Quaternion overviewRotation = Quaternion.LookRotation(
                    overviewLookAt - transform.position, Vector3.up);
                transform.rotation = Quaternion.Slerp(transform.rotation, overviewRotation,
                    1f - Mathf.Exp(-3f * Time.deltaTime));
                return;
            }

            // Must run before input, because the input paths read the suspension and cursor lock
            // that it sets.
            FirstPersonPreInput(avatar);
            if (editMode)
            {
                ReadEditInput();
            }
            else if (!ReadFirstPersonInput())
            {
                ReadInput();
            }

            // The editor blend advances on unscaled time toward 1 in edit mode and toward 0
            // otherwise.
            float editStep = editBlendSeconds > 0.01f
                ? Time.unscaledDeltaTime / editBlendSeconds : 1f;
            editBlend = Mathf.MoveTowards(editBlend, editMode ? 1f : 0f, editStep);

            Vector3 pivotTarget = avatar.transform.position + Vector3.up * headHeight;
            // On the first frame with an avatar, the pivot snaps, the yaw matches the avatar's
            // facing, and the default view mode is applied.
            if (!hasPivot)
            {
                smoothedPivot = pivotTarget;
                yaw = avatar.transform.eulerAngles.y;
                currentPitch = pitch;
                hasPivot = true;
                FirstPersonOnSpawn(avatar);
            }
            // The pivot follows the avatar with a 0.08 s SmoothDamp on scaled time.
            smoothedPivot = Vector3.SmoothDamp(smoothedPivot, pivotTarget, ref pivotVelocity, 0.08f);

            // Низкий потолок: сначала ближе, потом ниже.
            float ceiling = ApartmentRuntime.CeilingHeightAt(avatar.transform.position);
            LastCeilingHeight = ceiling;
            float maxCameraY = ceiling - ceilingClearance;
            float distance = EffectiveTargetDistance();
            float wantedPitch = pitch;
            // The fit may shorten the distance and lower the pitch to stay under maxCameraY. The
            // distance it keeps is at least the smaller of minDistance and targetDistance, but
            // never under 0.3 m.
            CameraCeilingMath.Fit(smoothedPivot.y, maxCameraY,
                Mathf.Max(0.3f, Mathf.Min(minDistance, targetDistance)), ceilingKeepFraction,
                ref distance, ref wantedPitch);
            // A lower pitch, needed to clear the ceiling, applies at once; a higher pitch eases in
            // at rate 6 per second.
            if (wantedPitch < currentPitch)
            {
                currentPitch = wantedPitch;
            }
            else
            {
                currentPitch = Mathf.Lerp(currentPitch, wantedPitch, 1f - Mathf.Exp(-6f * Time.deltaTime));
            }

            // Упор: подъём и сдвиг через плечо.
            float minFollow = Mathf.Min(Mathf.Max(0.3f, minFollowDistance), distance);
            CameraFramingInput framing = FramingInput(avatar, currentPitch, distance, maxCameraY, minFollow);
            // CameraFramingMath decides whether the view is obstructed and how much lift and
            // shoulder shift to use, probing the world through the adapter's sphere casts.
            CameraFramingChoice choice = CameraFramingMath.Choose(World(avatar), framing);
            lastLiftStep = choice.Obstructed ? choice.LiftStep : -1;
            lastShift = choice.Shift;
            float liftTarget = choice.Obstructed ? choice.Lift : 0f;
            // Lift rises fast, at rate 8, and settles slowly, at rate 2.5, then snaps to zero
            // below 0.05 degrees once no lift is wanted.
            float liftSpeed = liftTarget > currentLift ? 8f : 2.5f;
            currentLift = Mathf.Lerp(currentLift, liftTarget, 1f - Mathf.Exp(-liftSpeed * Time.deltaTime));
            if (currentLift < 0.05f && liftTarget <= 0f)
            {
                currentLift = 0f;
            }
            // The shoulder shift eases at rate 5 and snaps to zero when tiny and unobstructed.
            currentShift = Mathf.Lerp(currentShift, choice.Obstructed ? choice.ShiftMeters : 0f,
                1f - Mathf.Exp(-5f * Time.deltaTime));
            if (Mathf.Abs(currentShift) < 0.005f && !choice.Obstructed)
            {
                currentShift = 0f;
            }
            // Each frame the shift is limited by the free room on its side, so the slid origin
            // cannot pass through a wall.
            if (Mathf.Abs(currentShift) > 0.005f)
            {
                int side = currentShift > 0f ? 1 : -1;
                float room = CameraFramingMath.SideRoom(World(avatar), smoothedPivot, yaw, side,
                    Mathf.Abs(currentShift));
                currentShift = side * Mathf.Min(Mathf.Abs(currentShift), room);
            }

            // The lifted pitch is capped at the larger of maxPitch and autoLiftPitchCap, unless
            // currentPitch is already above that. For example, pitch 18 with lift 70 gives a cap
            // of 80, so the view pitch is 80.
            float viewPitch = Mathf.Min(currentPitch + currentLift,
                Mathf.Max(currentPitch, Mathf.Max(maxPitch, autoLiftPitchCap)));
            Quaternion rotation = Quaternion.Euler(viewPitch, yaw, 0f);
            Vector3 back = rotation * Vector3.back;
            // The orbit origin is the pivot moved sideways by the shoulder shift along the yaw's
            // right vector.
            Vector3 origin = smoothedPivot + CameraFramingMath.Right(yaw) * currentShift;
            float headroom = maxCameraY - origin.y;
            bool soft;
            // The sphere cast back from the origin gives how far the camera can go before a
            // non-low obstacle.
            float reach = HardReach(avatar, origin, back, distance, out soft);
            // While lifted or shifted, the reach is also limited so the steeper arm stays under
            // the ceiling.
            if (currentLift > 0.01f || Mathf.Abs(currentShift) > 0.01f)
            {
                reach = Mathf.Min(reach, CameraFramingMath.CeilingReach(viewPitch, headroom, distance));
            }
            // The smallest distance allowed, from minFollow and the head keep-out sphere; it wins
            // over obstacles, which are then faded instead.
            float minAllowed = CameraFramingMath.MinAllowed(origin, back, minFollow,
                framing.HeadCenter, framing.HeadKeepOut);
            // For example, distance 3.5, reach 1.2 and minAllowed 0.7 give 1.2; reach 0.3 gives
            // 0.7.
            float wantedDistance = Mathf.Max(minAllowed, Mathf.Min(reach, distance));
            // Pulling in is instant so the camera never clips into an obstacle; moving out eases
            // at rate 6.
            if (wantedDistance < currentDistance)
            {
                currentDistance = wantedDistance;
            }
            else
            {
                currentDistance = Mathf.Lerp(currentDistance, wantedDistance, 1f - Mathf.Exp(-6f * Time.deltaTime));
            }
            if (currentDistance < minAllowed)
            {
                currentDistance = minAllowed;
            }

            Vector3 position = origin + back * currentDistance;
            // If the arm still ends above maxCameraY, the camera is put at that height, or at the
            // pivot height when the pivot itself is higher.
            if (position.y > maxCameraY)
            {
                position.y = Mathf.Max(smoothedPivot.y, maxCameraY);
            }

            UpdateCloseHead(framing, position);
            // Head hiding is disabled during and around the editor view, which frames the whole
            // room.
            if (editMode || editBlend > 0f)
            {
                closeHeadHidden = false;
            }
            // The first-person blend is applied on top of the finished third-person pose.
            ApplyFirstPerson(avatar, ref position, ref rotation);

            // Without any editor blend the pose is written directly. Walls are faded only while
            // first person is under half blended; otherwise fades are restored.
            if (editBlend <= 0f)
            {
                SetCutaway(false, false);
                transform.position = position;
                transform.rotation = rotation;
                bool firstPerson = FirstPersonAmount > 0.01f;
                if (FirstPersonAmount < 0.5f)
                {
                    UpdateOccluders(avatar, position);
                }
                else
                {
                    fader.RestoreAll();
                }
                UpdateAvatarVisibility(avatar, position, firstPerson);
                return;
            }

            // Переход в вид редактора и сам вид.
            fader.RestoreAll();
            ShowAllAvatars();
            editPivot = Vector3.SmoothDamp(editPivot, editTarget, ref editPivotVelocity, 0.12f);
            Quaternion editRotation = Quaternion.Euler(editPitchCurrent, editYaw, 0f);
            Vector3 editPosition = editPivot + editRotation * Vector3.back * editDistance;
            // The final transform is eased between the live third-person pose and the editor pose;
            // the cutaway starts once the raw blend passes 0.25.
            float blend = Mathf.SmoothStep(0f, 1f, editBlend);
            transform.position = Vector3.Lerp(position, editPosition, blend);
            transform.rotation = Quaternion.Slerp(rotation, editRotation, blend);
            SetCutaway(editBlend > 0.25f, true);
        }

        private void ReadInput()
        {
            Mouse mouse = Mouse.current;
            // With no mouse, blocked input or a focused text field, orbiting stops and zoom is
            // ignored.
            if (mouse == null || InputBlocked || UiFactory.IsTyping())
            {
                SetOrbiting(false);
                return;
            }
            // A first-person cursor lock during a Clip suspension also counts as orbiting, so the
            // mouse still turns the temporary third-person view.
            bool orbit = orbitWithoutButton || mouse.rightButton.isPressed || FirstPersonMouseLook;
            SetOrbiting(orbit);
            if (orbit)
            {
                Vector2 delta = mouse.delta.ReadValue();
                if (GameSettings.InvertY)
                {
                    delta.y = -delta.y;
                }
                yaw = Mathf.Repeat(yaw + delta.x * sensitivity, 360f);
                // As in first person, moving the mouse up lowers the pitch value.
                pitch = Mathf.Clamp(pitch - delta.y * sensitivity, minPitch, maxPitch);
            }
            float scroll = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(scroll) > 0.01f && !WheelToFirstPerson(scroll))
            {
                // Each wheel event moves 0.4 m whatever its size, and scrolling up zooms in: 3.5
                // becomes 3.1.
                targetDistance = Mathf.Clamp(targetDistance - Mathf.Sign(scroll) * 0.4f,
                    minDistance, maxDistance);
            }
        }

        /// <summary>
        /// Acts only on a change of state, and leaves the cursor alone while first person owns it.
        /// </summary>
        private void SetOrbiting(bool value)
        {
            if (orbiting == value)
            {
                return;
            }
            orbiting = value;
            // Курсором в первом лице управляет UpdateCursor.
            if (fpCursorOwned)
            {
                return;
            }
            // In always-orbit mode, stopping an orbit frees the cursor.
            if (orbitWithoutButton && !value)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
                return;
            }
            Cursor.lockState = value ? CursorLockMode.Locked : CursorLockMode.None;
            Cursor.visible = !value;
        }

        // Срез вида сверху: потолок и стены со стороны камеры скрываются —
        // рендерер оставляет только тень (или выключается совсем).
        private readonly Dictionary<Renderer, ShadowCastingMode> cutaway =
            new Dictionary<Renderer, ShadowCastingMode>();
        /// <summary>
        /// Renderers gathered by CollectCutaway, kept until the apartment revision changes.
        /// </summary>
        private readonly List<Renderer> cutawayCeiling = new List<Renderer>();
        private readonly List<Renderer> cutawayWalls = new List<Renderer>();
        private int cutawayRevision = -1;
        private bool cutawayCollected;

        /// <summary>
        /// Inactive: every recorded renderer is restored and the map cleared. Active: the kit
        /// ceiling and legacy ceiling are hidden, and walls on the camera side of the floor are
        /// hidden while others are restored.
        /// </summary>
        private void SetCutaway(bool active, bool allowCollect)
        {
            if (!active)
            {
                if (cutaway.Count == 0)
                {
                    return;
                }
                foreach (KeyValuePair<Renderer, ShadowCastingMode> pair in cutaway)
                {
                    if (pair.Key != null)
                    {
                        Restore(pair.Key, pair.Value);
                    }
                }
                cutaway.Clear();
                return;
            }

            // Комната пересобрана — рендереры собираются заново.
            if ((!cutawayCollected || cutawayRevision != ApartmentRuntime.Revision) && allowCollect)
            {
                SetCutaway(false, false);
                CollectCutaway();
            }

            for (int i = 0; i < cutawayCeiling.Count; i++)
            {
                Hide(cutawayCeiling[i], true);
            }

            // The horizontal direction from the floor centre toward the camera; if the camera is
            // right above the centre, -Z is used.
            Vector3 centre = editFloor.center;
            Vector3 dir = base.transform.position - centre;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f)
            {
                dir = Vector3.back;
            }
            dir.Normalize();
            // Half extents are floored at 0.5 m, so small floors do not divide by near-zero
            // values.
            float halfX = Mathf.Max(0.5f, editFloor.extents.x);
            float halfZ = Mathf.Max(0.5f, editFloor.extents.z);

            for (int i = 0; i < cutawayWalls.Count; i++)
            {
                Renderer wall = cutawayWalls[i];
                if (wall == null)
                {
                    continue;
                }
                Vector3 p = wall.bounds.center - centre;
                p.y = 0f;
                // A wall is on the rim if its normalized box offset exceeds 0.7: with a half width
                // of 3, a wall at x 2.4 gives 0.8. It is on the camera side if the cosine to the
                // camera direction exceeds 0.35.
                bool onSide = Mathf.Max(Mathf.Abs(p.x) / halfX, Mathf.Abs(p.z) / halfZ) > 0.7f;
                bool camSide = p.sqrMagnitude > 0.0001f && Vector3.Dot(p.normalized, dir) > 0.35f;
                Hide(wall, onSide && camSide);
            }

            // Стены кита со стороны камеры, обращённые к ней, скрываются.
            Vector3 pivot = editPivot;
            IReadOnlyList<ApartmentWallInfo> walls = ApartmentRuntime.Walls;
            for (int i = 0; i < walls.Count; i++)
            {
                ApartmentWallInfo wall = walls[i];
                Vector3 p = wall.Center - pivot;
                p.y = 0f;
                // Kit walls are measured from the edit pivot: the offset must project more than
                // 0.25 m toward the camera, and the wall normal must be within about 63 degrees of
                // that axis, on either side.
                bool camSide = Vector3.Dot(p, dir) > 0.25f;
                bool faceAligned = Mathf.Abs(Vector3.Dot(wall.Normal, dir)) > 0.45f;
                bool hide = camSide && faceAligned;
                for (int j = 0; j < wall.Renderers.Length; j++)
                {
                    Hide(wall.Renderers[j], hide);
                }
            }
        }

        /// <summary>
        /// Turns rendering back on and restores the recorded shadow mode.
        /// </summary>
        private static void Restore(Renderer r, ShadowCastingMode original)
        {
            r.shadowCastingMode = original;
            r.forceRenderingOff = false;
        }

        /// <summary>
        /// The first hide records the original mode. A renderer that casts no shadows is switched
        /// off entirely, while others become shadow-only so the room keeps its shadows. Repeat
        /// calls in the same state do nothing.
        /// </summary>
        private void Hide(Renderer r, bool hide)
        {
            if (r == null)
            {
                return;
            }
            ShadowCastingMode original;
            bool known = cutaway.TryGetValue(r, out original);
            if (hide && !known)
            {
                cutaway[r] = r.shadowCastingMode;
                if (r.shadowCastingMode == ShadowCastingMode.Off)
                {
                    r.forceRenderingOff = true;
                }
                else
                {
                    r.shadowCastingMode = ShadowCastingMode.ShadowsOnly;
                }
            }
            else if (!hide && known)
            {
                Restore(r, original);
                cutaway.Remove(r);
            }
        }

        /// <summary>
        /// Returns the free distance along dir, stopping 0.05 m short of the first hit that counts.
        /// Own colliders, avatars and overlaps at the start are skipped, and low furniture only
        /// lowers lowestEye. soft reports low furniture nearer than the final reach.
        /// </summary>
        private float HardReach(PlayerAvatar avatar, Vector3 origin, Vector3 dir, float maxDistance, out bool soft)
        {
            soft = false;
            float reach = maxDistance;
            float lowestEye = float.MaxValue;
            float feetY = avatar.transform.position.y;
            int count = Physics.SphereCastNonAlloc(origin, collisionRadius, dir, hits, maxDistance,
                collisionMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                if (hit.collider == null || hit.collider.transform.IsChildOf(avatar.transform)
                    || hit.distance <= 0f || IsAvatarCollider(hit.collider))
                {
                    continue;
                }
                if (IsLowFurniture(hit.collider, feetY))
                {
                    lowestEye = Mathf.Min(lowestEye, hit.distance);
                }
                else
                {
                    reach = Mathf.Min(reach, hit.distance - 0.05f);
                }
            }
            // A hit closer than 0.05 m would give a negative reach, so the result is floored at
            // zero.
            reach = Mathf.Max(0f, reach);
            soft = lowestEye < reach;
            return reach;
        }

        /// <summary>
        /// One adapter is reused; its avatar is updated on every call so the probes exclude the
        /// current local avatar.
        /// </summary>
        private ICameraWorld World(PlayerAvatar avatar)
        {
            if (worldAdapter == null)
            {
                worldAdapter = new CameraWorldAdapter { Owner = this };
            }
            ((CameraWorldAdapter)worldAdapter).Avatar = avatar;
            return worldAdapter;
        }

        /// <summary>
        /// Lets the framing math cast into the scene through HardReach without knowing this
        /// component.
        /// </summary>
        private sealed class CameraWorldAdapter : ICameraWorld
        {
            public ThirdPersonCamera Owner;
            public PlayerAvatar Avatar;
            public float Reach(Vector3 origin, Vector3 dir, float maxDistance, out bool soft)
            {
                return Owner.HardReach(Avatar, origin, dir, maxDistance, out soft);
            }
        }

        /// <summary>Центр головы: над костью Head, если она есть, иначе — доля
        /// роста над ногами.</summary>
        public Vector3 HeadCenterOf(PlayerAvatar avatar)
        {
            // Only the cached local avatar uses the Head bone; others use the fixed fraction. For
            // example, at scale 1 a bone at 1.25 m gives a centre at 1.50 m.
            float height = Mathf.Max(0.1f, avatar.transform.lossyScale.y);
            if (fpAvatar == avatar && fpHead != null)
            {
                return fpHead.position + Vector3.up * (headCenterAboveBone * height);
            }
            return avatar.transform.position + Vector3.up * (headCenterHeight * height);
        }

        /// <summary>
        /// Packs the framing parameters, scaling every length by the avatar's height scale so small
        /// and large avatars frame alike.
        /// </summary>
        private CameraFramingInput FramingInput(PlayerAvatar avatar, float basePitch, float distance,
            float maxCameraY, float minFollow)
        {
            float height = Mathf.Max(0.1f, avatar.transform.lossyScale.y);
            return new CameraFramingInput
            {
                Pivot = smoothedPivot,
                Yaw = yaw,
                BasePitch = basePitch,
                Distance = distance,
                MaxCameraY = maxCameraY,
                MinFollow = minFollow,
                HeadCenter = HeadCenterOf(avatar),
                HeadKeepOut = headKeepOut * height,
                ComfortDistance = headComfortDistance * height,
                LiftMaxDegrees = Mathf.Max(0f, autoLiftMaxDegrees),
                LiftSteps = LiftSteps,
                PitchCap = Mathf.Max(maxPitch, autoLiftPitchCap),
                ShoulderOffset = Mathf.Max(0f, shoulderOffset) * height,
                PrevLiftStep = lastLiftStep,
                PrevShift = lastShift,
            };
        }

        private void UpdateCloseHead(CameraFramingInput framing, Vector3 cameraPosition)
        {
            // The diagnostic distance is recorded before the early return, so it stays current
            // while hiding is suppressed.
            float dist = Vector3.Distance(cameraPosition, framing.HeadCenter);
            LastHeadDistance = dist;

            WardrobeWindow wardrobe = WardrobeWindow.Instance;
            // Пока открыт гардероб, окно внешности или камера игрового стола,
            // голова не скрывается.
            if ((wardrobe != null && wardrobe.Visible)
                || AppearanceOpen()
                || DurakSeatCamera.AnyActive)
            {
                closeHeadHidden = false;
                return;
            }

            float natural = CameraFramingMath.NaturalHeadDistance(framing);
            // Recovers the avatar height scale from ComfortDistance, so the hide radius and the
            // 0.08 margin scale with it.
            float scale = framing.ComfortDistance / Mathf.Max(0.01f, headComfortDistance);
            bool hide = CameraFramingMath.HideHead(dist, natural, closeHeadHidden,
                headHideDistance * scale, framing.ComfortDistance,
                0.08f * scale);
            float now = Time.unscaledTime;
            // Each frame that wants hiding extends a 0.3 s hold; showing happens only after the
            // hold runs out.
            if (hide)
            {
                closeHeadHidden = true;
                closeHeadHoldUntil = now + 0.3f;
            }
            else if (closeHeadHidden && now >= closeHeadHoldUntil)
            {
                closeHeadHidden = false;
            }
        }

        /// <summary>Программный угол орбиты камеры.</summary>
        public void SetOrbit(float yawDegrees, float pitchDegrees)
        {
            // Sets the orbit angles directly; the pitch is clamped like mouse input, and the
            // first-person pitch is untouched.
            yaw = Mathf.Repeat(yawDegrees, 360f);
            pitch = Mathf.Clamp(pitchDegrees, minPitch, maxPitch);
        }

        /// <summary>Наклон орбиты третьего лица, градусы.</summary>
        public float OrbitPitch { get { return pitch; } }

        /// <summary>Своя голова скрыта, потому что камера упёрлась и голова
        /// загородила бы кадр.</summary>
        public bool CloseHeadHidden { get { return closeHeadHidden; } }

        /// <summary>Диагностика: дистанция камера — центр головы в этом тике.</summary>
        public float LastHeadDistance { get; private set; }

        /// <summary>
        /// Low furniture tops out between 0.15 m and lowFurnitureHeight above the feet, is not a
        /// kit wall, and has renderers to fade. Only then may the camera look through it rather
        /// than stop at it.
        /// </summary>
        private bool IsLowFurniture(Collider c, float floorY)
        {
            if (lowFurnitureHeight <= 0f)
            {
                return false;
            }
            float top = c.bounds.max.y - floorY;
            if (top > lowFurnitureHeight || top < 0.15f)
            {
                return false;
            }
            // Стена кита низкой мебелью не считается.
            ApartmentWallInfo wall;
            if (ApartmentRuntime.TryGetWall(c, out wall))
            {
                return false;
            }
            return FadeRenderers(c).Length != 0;
        }

        /// <summary>Управление в виде редактора: WASD двигает точку обзора по
        /// курсу камеры со скоростью по дистанции, колесо — дистанция, правая
        /// кнопка — орбита.</summary>
        private void ReadEditInput()
        {
            Mouse mouse = Mouse.current;
            Keyboard keyboard = Keyboard.current;
            // Mouse and keyboard are handled separately, so a missing mouse does not stop WASD
            // panning.
            bool blocked = InputBlocked || UiFactory.IsTyping();
            if (mouse == null || blocked)
            {
                SetOrbiting(false);
            }
            else
            {
                bool orbit = mouse.rightButton.isPressed;
                SetOrbiting(orbit);
                if (orbit)
                {
                    Vector2 delta = mouse.delta.ReadValue();
                    if (GameSettings.InvertY)
                    {
                        delta.y = -delta.y;
                    }
                    // Editor orbit changes its own yaw and pitch, leaving the third-person orbit
                    // as it was.
                    editYaw = Mathf.Repeat(editYaw + delta.x * sensitivity, 360f);
                    editPitchCurrent = Mathf.Clamp(editPitchCurrent - delta.y * sensitivity,
                        editMinPitch, editMaxPitch);
                }
                float scroll = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 0.01f)
                {
                    // Editor zoom steps 0.8 m per wheel event within the editor distance limits.
                    editDistance = Mathf.Clamp(editDistance - Mathf.Sign(scroll) * 0.8f,
                        editMinDistance, editMaxDistance);
                }
            }

            if (keyboard == null || blocked)
            {
                return;
            }
            Vector2 input = Vector2.zero;
            if (keyboard.wKey.isPressed)
            {
                input.y += 1f;
            }
            if (keyboard.sKey.isPressed)
            {
                input.y -= 1f;
            }
            if (keyboard.dKey.isPressed)
            {
                input.x += 1f;
            }
            if (keyboard.aKey.isPressed)
            {
                input.x -= 1f;
            }
            if (input == Vector2.zero)
            {
                return;
            }
            // Diagonal input is normalized, so moving diagonally is not faster.
            if (input.sqrMagnitude > 1f)
            {
                input.Normalize();
            }
            Vector3 move = Quaternion.Euler(0f, editYaw, 0f) * new Vector3(input.x, 0f, input.y);
            // Pan speed scales with distance: at 8 m it is 3.6 m/s.
            float speed = 0.45f * editDistance; // ≈4-5 м/с при дистанции ~10 м
            editTarget += move * speed * Time.unscaledDeltaTime;
            // The target stays over the floor bounds, at the floor's top height.
            editTarget.x = Mathf.Clamp(editTarget.x, editFloor.min.x, editFloor.max.x);
            editTarget.z = Mathf.Clamp(editTarget.z, editFloor.min.z, editFloor.max.z);
            editTarget.y = editFloor.max.y;
        }

        // ---- стены-оккулеры: прозрачность и скрытие фигуры -----------------
        private readonly WallFader fader = new WallFader();
        private readonly List<Renderer> occluderScratch = new List<Renderer>();
        /// <summary>
        /// Cache from collider to the renderers faded for it, cleared whenever the apartment
        /// revision changes.
        /// </summary>
        private readonly Dictionary<Collider, Renderer[]> legacyWallCache = new Dictionary<Collider, Renderer[]>();
        private int legacyWallRevision = -1;

        /// <summary>Стены комнаты и мебели между камерой и игроком полупрозрачны
        /// (или скрыты) — видно фигуру и предметы, за которыми она стоит;
        /// коллизия не меняется.</summary>
        private void UpdateOccluders(PlayerAvatar avatar, Vector3 cameraPosition)
        {
            // Fades are rebuilt from scratch every frame: everything currently in the way is
            // collected and passed to the fader together.
            if (!fadeOccludingWalls)
            {
                fader.RestoreAll();
                return;
            }

            occluderScratch.Clear();
            Vector3 toTarget = smoothedPivot - cameraPosition;
            float length = toTarget.magnitude;
            if (length > 0.1f)
            {
                // A thin 0.08 m sphere cast from the camera to the pivot, stopping 0.05 m short,
                // finds obstacles in front of the player.
                int count = Physics.SphereCastNonAlloc(cameraPosition, 0.08f, toTarget / length,
                    occluderHits, length - 0.05f, collisionMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    CollectWall(occluderHits[i].collider, avatar);
                }
            }
            // Colliders that touch the camera itself are collected too, so a wall the camera is
            // pushed against is faded.
            int near = Physics.OverlapSphereNonAlloc(cameraPosition, collisionRadius + 0.06f,
                nearColliders, collisionMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < near; i++)
            {
                CollectWall(nearColliders[i], avatar);
            }
            CollectOpenings(cameraPosition);
            fader.Tick(occluderScratch, fadeAlpha, fadeSeconds, Time.unscaledDeltaTime);
        }

        /// <summary>
        /// Kit walls fade as a whole through their renderer list; other colliders go through
        /// FadeRenderers. Duplicates are dropped by a linear search of the list.
        /// </summary>
        private void CollectWall(Collider c, PlayerAvatar avatar)
        {
            if (c == null || c.transform.IsChildOf(avatar.transform))
            {
                return;
            }
            ApartmentWallInfo wall;
            if (ApartmentRuntime.TryGetWall(c, out wall))
            {
                for (int i = 0; i < wall.Renderers.Length; i++)
                {
                    if (wall.Renderers[i] != null && !occluderScratch.Contains(wall.Renderers[i]))
                    {
                        occluderScratch.Add(wall.Renderers[i]);
                    }
                }
                return;
            }
            Renderer[] rs = FadeRenderers(c);
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] != null && !occluderScratch.Contains(rs[i]))
                {
                    occluderScratch.Add(rs[i]);
                }
            }
        }

        /// <summary>
        /// One shared empty array is returned and cached for colliders that have nothing to fade.
        /// </summary>
        private static readonly Renderer[] NoRenderers = new Renderer[0];

        /// <summary>
        /// Placed furniture fades all its renderers. Legacy wall, window and door pieces fade their
        /// own renderers, or their parents' if they have none. Anything else tries the COL_ naming
        /// rule. Empty results are cached too, so each collider is resolved once per revision.
        /// </summary>
        private Renderer[] FadeRenderers(Collider c)
        {
            // Кэш сбрасывается при смене ревизии комнаты.
            if (legacyWallRevision != ApartmentRuntime.Revision)
            {
                legacyWallCache.Clear();
                legacyWallRevision = ApartmentRuntime.Revision;
            }
            Renderer[] result;
            if (legacyWallCache.TryGetValue(c, out result))
            {
                return result;
            }
            PlacedFurniture placed = c.GetComponentInParent<PlacedFurniture>();
            if (placed != null)
            {
                result = placed.GetComponentsInChildren<Renderer>();
            }
            else
            {
                if (CutawayKind(c.transform, null) == 2)
                {
                    result = c.GetComponentsInChildren<Renderer>();
                    if (result.Length == 0)
                    {
                        result = c.GetComponentsInParent<Renderer>();
                    }
                }
                else
                {
                    result = NoRenderers;
                }
                if (result.Length == 0)
                {
                    result = LegacyDecorRenderers(c);
                }
            }
            legacyWallCache[c] = result;
            return result;
        }

        /// <summary>Старый декор комнаты: коллайдер «COL_X» → рендереры
        /// объекта X под тем же корнем сцены.</summary>
        private static Renderer[] LegacyDecorRenderers(Collider c)
        {
            // For example, a collider named "COL_Sofa" maps to the renderers under the first
            // transform named "Sofa" in the same scene root.
            string name = c.gameObject.name;
            if (!name.StartsWith("COL_") || name.Length <= "COL_".Length)
            {
                return NoRenderers;
            }
            Transform mesh = FindDeep(c.transform.root, name.Substring("COL_".Length));
            return mesh != null ? mesh.GetComponentsInChildren<Renderer>() : NoRenderers;
        }

        /// <summary>
        /// Depth-first search that checks the node itself first and returns the first match in
        /// child order.
        /// </summary>
        private static Transform FindDeep(Transform t, string name)
        {
            if (t.name == name)
            {
                return t;
            }
            for (int i = 0; i < t.childCount; i++)
            {
                Transform found = FindDeep(t.GetChild(i), name);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>Створки/рамы дверей и окон кита ближе openingFadeDistance
        /// к камере — полупрозрачны; створки между камерой и головой —
        /// тоже.</summary>
        private void CollectOpenings(Vector3 cameraPosition)
        {
            // Fades opening renderers that are close to the camera, and also door leaves that cut
            // the line from the camera to the pivot.
            IReadOnlyList<ApartmentOpeningRenderer> openings = ApartmentRuntime.OpeningRenderers;
            if (openings.Count == 0)
            {
                return;
            }
            float radius = Mathf.Max(0f, openingFadeDistance);
            float radiusSqr = radius * radius;
            Vector3 toHead = smoothedPivot - cameraPosition;
            float length = toHead.magnitude;
            for (int i = 0; i < openings.Count; i++)
            {
                ApartmentOpeningRenderer o = openings[i];
                if (o == null || o.Renderer == null || o.Transform == null)
                {
                    continue;
                }
                Bounds bounds = o.Renderer.bounds;
                // The world-space bounds give a cheap first filter; the exact check below uses the
                // opening's local box.
                bool near = bounds.SqrDistance(cameraPosition) <= radiusSqr;
                // Отрезок камера→голова пересекает коробку створки.
                bool openingShot = false;
                if (o.Leaf && length > 0.05f)
                {
                    float t;
                    // A ray test on the world box, limited to the segment length, filters leaves
                    // before the exact local segment test.
                    openingShot = bounds.IntersectRay(new Ray(cameraPosition, toHead / length), out t)
                        && t <= length;
                }
                if (!near && !openingShot)
                {
                    continue;
                }
                // Working in the opening's local space lets the rotated box be tested as an
                // axis-aligned one.
                Vector3 local = o.Transform.InverseTransformPoint(cameraPosition);
                bool hide = false;
                if (near)
                {
                    // The nearest point of the local box is taken back to world space, and the
                    // squared distance is compared with the fade radius.
                    hide = (o.Transform.TransformPoint(o.LocalBounds.ClosestPoint(local))
                        - cameraPosition).sqrMagnitude <= radiusSqr;
                }
                if (!hide && openingShot)
                {
                    hide = SegmentHitsBox(o.LocalBounds, local,
                        o.Transform.InverseTransformPoint(smoothedPivot));
                }
                if (hide && !occluderScratch.Contains(o.Renderer))
                {
                    occluderScratch.Add(o.Renderer);
                }
            }
        }

        /// <summary>Пересекает ли отрезок локальную (оси локальные) коробку
        /// (обычный slab-тест; касание края считается).</summary>
        private static bool SegmentHitsBox(Bounds b, Vector3 p0, Vector3 p1)
        {
            Vector3 min = b.min;
            Vector3 max = b.max;
            Vector3 d = p1 - p0;
            float tMin = 0f;
            float tMax = 1f;
            for (int i = 0; i < 3; i++)
            {
                float origin = p0[i];
                float delta = d[i];
                // An axis along which the segment does not move must already lie within the slab.
                if (Mathf.Abs(delta) < 1e-6f)
                {
                    if (origin < min[i] || origin > max[i])
                    {
                        return false;
                    }
                    continue;
                }
                float inv = 1f / delta;
                float t0 = (min[i] - origin) * inv;
                float t1 = (max[i] - origin) * inv;
                if (t0 > t1)
                {
                    float swap = t0;
                    t0 = t1;
                    t1 = swap;
                }
                if (t0 > tMin)
                {
                    tMin = t0;
                }
                if (t1 < tMax)
                {
                    tMax = t1;
                }
                if (tMin > tMax)
                {
                    return false;
                }
            }
            return true;
        }


        /// <summary>
        /// Controllers and anything under a PlayerAvatar count as avatars; the camera casts ignore
        /// them and the avatar hiding handles them instead.
        /// </summary>
        private static bool IsAvatarCollider(Collider c)
        {
            return c is CharacterController || c.GetComponentInParent<PlayerAvatar>() != null;
        }

        // ---- аватары: скрытие корпуса между камерой и чужой головой -------
        private readonly Dictionary<PlayerAvatar, List<Renderer>> hiddenAvatars =
            new Dictionary<PlayerAvatar, List<Renderer>>();
        /// <summary>
        /// Until when each avatar stays hidden; every positive test extends it by
        /// AvatarHoldSeconds.
        /// </summary>
        private readonly Dictionary<PlayerAvatar, float> avatarHoldUntil =
            new Dictionary<PlayerAvatar, float>();
        private readonly List<PlayerAvatar> avatarScratch = new List<PlayerAvatar>();

        private void UpdateAvatarVisibility(PlayerAvatar me, Vector3 cameraPosition, bool firstPerson)
        {
            if (!hideOccludingAvatars)
            {
                ShowAllAvatars();
                return;
            }

            float now = Time.unscaledTime;
            IReadOnlyList<PlayerAvatar> all = PlayerAvatar.All;
            for (int i = 0; i < all.Count; i++)
            {
                PlayerAvatar a = all[i];
                if (a == null)
                {
                    continue;
                }
                // In first person the own avatar is always shown here; body hiding is done by
                // FirstPersonBody and the culling mask instead.
                if (firstPerson && a == me)
                {
                    avatarHoldUntil.Remove(a);
                    ShowAvatar(a);
                    continue;
                }
                if (ShouldHideAvatar(a, a == me, cameraPosition, firstPerson))
                {
                    avatarHoldUntil[a] = now + AvatarHoldSeconds;
                }
                float until;
                if (avatarHoldUntil.TryGetValue(a, out until) && now < until)
                {
                    HideAvatar(a);
                }
                else
                {
                    ShowAvatar(a);
                }
            }

            // Вышедших из сети чистим из «скрытых», чтобы не держать ссылки.
            avatarScratch.Clear();
            // Keys compare equal to null once Unity has destroyed the avatar; these are removed so
            // their lists are not kept.
            foreach (KeyValuePair<PlayerAvatar, List<Renderer>> pair in hiddenAvatars)
            {
                if (pair.Key == null)
                {
                    avatarScratch.Add(pair.Key);
                }
            }
            for (int i = 0; i < avatarScratch.Count; i++)
            {
                hiddenAvatars.Remove(avatarScratch[i]);
                avatarHoldUntil.Remove(avatarScratch[i]);
            }
        }

        /// <summary>
        /// Builds a vertical capsule segment from the controller, or from 0.2/0.98 m without one,
        /// with the radius raised to avatarVisualRadius. The avatar is hidden if the camera is
        /// within radius plus allowance of that segment; another avatar is also hidden if it blocks
        /// the line to the pivot.
        /// </summary>
        private bool ShouldHideAvatar(PlayerAvatar a, bool self, Vector3 cameraPosition, bool firstPerson)
        {
            float radius = 0.2f;
            float height = 0.98f;
            CharacterController cc = a.Controller;
            if (cc != null)
            {
                radius = cc.radius;
                height = cc.height;
            }
            radius = Mathf.Max(radius, avatarVisualRadius);
            Vector3 root = a.transform.position;
            // For example, radius 0.3 and height 0.98 give a segment from 0.3 m to 0.73 m above
            // the root; with the 0.5 m allowance, another avatar hides within 0.8 m of it.
            Vector3 bottom = root + Vector3.up * Mathf.Min(radius, height * 0.5f);
            Vector3 top = root + Vector3.up * Mathf.Max(height * 0.5f, height + 0.05f - radius);

            // Порог — «видимый» радиус тела и допуск между камерой и капсулой;
            // у себя он намеренно мал, чтобы лицо не пропадало при любом шаге
            // камеры.
            float allowed = self ? Mathf.Max(0.1f, selfAvatarHideDistance)
                : Mathf.Max(0.1f, otherAvatarHideDistance);
            // In first person only an almost-touching camera hides an avatar.
            if (firstPerson)
            {
                allowed = 0.02f;
            }
            if (DistanceToSegment(cameraPosition, bottom, top) < radius + allowed)
            {
                return true;
            }
            // Чужой аватар, кроме того, скрывается, если загораживает отрезок
            // камера→голова.
            if (self || firstPerson)
            {
                return false;
            }
            // Seven points along the camera-to-pivot line, at eighths from 1/8 to 7/8, are tested
            // against 0.85 of the radius.
            for (int i = 1; i < 8; i++)
            {
                if (DistanceToSegment(Vector3.Lerp(cameraPosition, smoothedPivot, i / 8f), bottom, top)
                    < radius * 0.85f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Distance from p to segment ab; a degenerate segment is treated as the point a.
        /// </summary>
        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            float t = len2 < 0.000001f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return Vector3.Distance(p, a + ab * t);
        }

        /// <summary>
        /// The renderer list is refilled, inactive renderers included, on every call, so renderers
        /// added later, such as after an appearance change, are hidden too.
        /// </summary>
        private void HideAvatar(PlayerAvatar a)
        {
            List<Renderer> list;
            if (!hiddenAvatars.TryGetValue(a, out list))
            {
                list = new List<Renderer>();
                hiddenAvatars[a] = list;
            }
            // Скрытие через forceRenderingOff, а не SetActive: компоненты
            // аватара продолжают работать.
            a.GetComponentsInChildren<Renderer>(true, list);
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null)
                {
                    list[i].forceRenderingOff = true;
                }
            }
        }

        /// <summary>
        /// The entry is removed first. For a destroyed avatar the stored list is used without
        /// refreshing it.
        /// </summary>
        private void ShowAvatar(PlayerAvatar a)
        {
            List<Renderer> list;
            if (!hiddenAvatars.TryGetValue(a, out list))
            {
                return;
            }
            hiddenAvatars.Remove(a);
            if (a != null)
            {
                a.GetComponentsInChildren<Renderer>(true, list);
            }
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i] != null)
                {
                    list[i].forceRenderingOff = false;
                }
            }
        }

        /// <summary>При выключении камеры не оставлять аватары навсегда выключенными.</summary>
        private void ShowAllAvatars()
        {
            if (hiddenAvatars.Count == 0)
            {
                return;
            }
            avatarScratch.Clear();
            foreach (KeyValuePair<PlayerAvatar, List<Renderer>> pair in hiddenAvatars)
            {
                avatarScratch.Add(pair.Key);
            }
            for (int i = 0; i < avatarScratch.Count; i++)
            {
                PlayerAvatar a = avatarScratch[i];
                List<Renderer> list = hiddenAvatars[a];
                if (a != null)
                {
                    a.GetComponentsInChildren<Renderer>(true, list);
                }
                for (int j = 0; j < list.Count; j++)
                {
                    if (list[j] != null)
                    {
                        list[j].forceRenderingOff = false;
                    }
                }
            }
            hiddenAvatars.Clear();
            avatarHoldUntil.Clear();
        }

        /// <summary>Скрыт ли аватар камерой сейчас (forceRenderingOff).</summary>
        public bool IsAvatarHidden(PlayerAvatar a)
        {
            return a != null && hiddenAvatars.ContainsKey(a);
        }

        // ---- срез вида сверху (потолочная версия) -------------------------
        private const float AvatarHoldSeconds = 0.25f;

        /// <summary>
        /// Records the revision, then gathers the kit ceiling renderers plus, in a legacy scene,
        /// ceiling and wall renderers under the parent of CP_Room_Floor.
        /// </summary>
        private void CollectCutaway()
        {
            cutawayCollected = true;
            cutawayRevision = ApartmentRuntime.Revision;
            cutawayCeiling.Clear();
            cutawayWalls.Clear();

            // Потолок кита.
            foreach (Renderer r in ApartmentRuntime.CeilingRenderers)
            {
                if (r != null)
                {
                    cutawayCeiling.Add(r);
                }
            }

            // Старая сцена: потолок и стены ищутся под корнем CP_Room_Floor.
            GameObject floorMarker = GameObject.Find("CP_Room_Floor");
            if (floorMarker == null)
            {
                return;
            }
            Transform root = floorMarker.transform.parent != null
                ? floorMarker.transform.parent : floorMarker.transform;
            // Only active renderers are collected, and the floor marker's own renderer is skipped.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(false))
            {
                if (r == null || r.gameObject == floorMarker)
                {
                    continue;
                }
                int kind = CutawayKind(r.transform, root);
                if (kind == 1)
                {
                    cutawayCeiling.Add(r);
                }
                else if (kind == 2)
                {
                    cutawayWalls.Add(r);
                }
            }
        }

        /// <summary>
        /// Walks from t up toward root, excluding root; the nearest ancestor whose name matches
        /// decides. "Ceiling" anywhere in a name gives 1, a CP_Wall, CP_Window or CP_Door prefix
        /// gives 2, otherwise 0. A null root walks to the top of the scene.
        /// </summary>
        private static int CutawayKind(Transform t, Transform root)
        {
            for (Transform s = t; s != null && s != root; s = s.parent)
            {
                string name = s.name;
                if (name.Contains("Ceiling"))
                {
                    return 1;
                }
                if (name.StartsWith("CP_Wall") || name.StartsWith("CP_Window")
                    || name.StartsWith("CP_Door"))
                {
                    return 2;
                }
            }
            return 0;
        }

        /// <summary>
        /// Why a wanted first person is being held in third person. Clip keeps the cursor locked;
        /// Seat and Editor release it. Clip and Seat also widen the distance through
        /// EffectiveTargetDistance.
        /// </summary>
        private enum FpSuspend
        {
            None,
            Clip,
            Seat,
            Editor,
        }
    }
}
