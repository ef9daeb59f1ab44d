using System.Collections.Generic;
using RalteVio.Net;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Durak table camera: while a duel is shown, the main camera glides to the
    /// local player's seat (eye above the Head bone, leaning toward the table)
    /// and looks down at the table, turned partly toward the opponent.
    /// Runs late in LateUpdate and overrides ThirdPersonCamera while active.
    /// The own model is hidden (force-off). Everything is restored when the
    /// view is released or the component is disabled.
    /// </summary>
    [DefaultExecutionOrder(500)]
    [RequireComponent(typeof(Camera))]
    public sealed class DurakSeatCamera : MonoBehaviour
    {
        /// <summary>Enter/exit glide time, seconds.</summary>
        [Tooltip("Секунды въезда/выезда камеры.")]
        public float blendSeconds = 0.75f;

        /// <summary>
        /// Eye height above the Head bone, times avatar scale, meters:
        /// slightly above the eyes.
        /// </summary>
        [Tooltip("Камера над костью Head (× рост модели), м: «сверху-спереди» — чуть выше глаз.")]
        public float eyeUp = 0.28f;

        /// <summary>
        /// Eye offset toward the table from the Head bone, times avatar scale,
        /// meters; the own face stays behind the camera.
        /// </summary>
        [Tooltip("Камера вперёд к столу от кости Head (× рост модели), м — лицо остаётся за камерой.")]
        public float eyeForward = 0.1f;

        /// <summary>
        /// On a far seat (a chair about a meter away) the eye leans toward the
        /// table so the pair row is no further than this, meters.
        /// </summary>
        [Tooltip("Дальнее место (кресло в метре от стола): камера «наклоняется» к столу, чтобы до ряда пар было не больше, м.")]
        public float maxTableDistance = 0.62f;

        /// <summary>
        /// Largest lean toward the table, meters; never below
        /// <c>eyeForward × scale</c>.
        /// </summary>
        [Tooltip("Наибольший наклон к столу, м.")]
        public float maxLean = 0.45f;

        /// <summary>
        /// The pair row on the table sits no lower than this share of the lower
        /// frame half (the card fan is there).
        /// </summary>
        [Tooltip("Ряд пар на столе — не ниже этой доли нижней половины кадра (там веер).")]
        [Range(0f, 1f)] public float tableAboveFan = 0.5f;

        /// <summary>
        /// The opponent's head sits no higher than this share of the upper
        /// frame half.
        /// </summary>
        [Tooltip("Голова соперника — не выше этой доли верхней половины кадра.")]
        [Range(0f, 1f)] public float opponentBelowTop = 0.85f;

        /// <summary>
        /// Between "table higher" (0) and "opponent lower" (1).
        /// </summary>
        [Tooltip("Между «стол повыше» (0) и «соперник пониже» (1).")]
        [Range(0f, 1f)] public float pitchBias = 0.45f;

        /// <summary>How far the camera heading turns toward the opponent: 0 faces the table dead ahead.</summary>
        [Tooltip("Насколько курс камеры довёрнут к сопернику (0 — прямо на стол).")]
        [Range(0f, 1f)] public float yawToOpponent = 0.3f;

        /// <summary>Downward tilt, degrees (limits).</summary>
        [Tooltip("Наклон взгляда вниз, градусы (ограничение).")]
        public float minPitch = 10f;
        public float maxPitch = 70f;
        public float nearClip = 0.04f;

        /// <summary>Own fan axis in camera space, meters.</summary>
        [Tooltip("Ось своего веера в координатах камеры, м.")]
        public Vector3 fanLocal = new Vector3(0f, -0.235f, 0.34f);

        /// <summary>Own fan tilt "top away from self", degrees.</summary>
        [Tooltip("Наклон веера «верхом от себя», градусы.")]
        public float fanTilt = 20f;

        /// <summary>True while the camera is at the seat or gliding there.</summary>
        public bool Active => blend > 0.001f;

        /// <summary>0..1, also usable for fading gameplay input / UI.</summary>
        public float Amount => Mathf.SmoothStep(0f, 1f, blend);

        /// <summary>True while the seat view is requested.</summary>
        public bool Wanted => wanted;

        /// <summary>True while any instance is active (cheap global check).</summary>
        public static bool AnyActive =>
            instance != null && instance.isActiveAndEnabled && (instance.wanted || instance.Active);

        /// <summary>The duel table last shown (may be null).</summary>
        public DurakTable Table => table;

        /// <summary>
        /// Requests (<c>on == true</c>) or releases the seat view.
        /// <paramref name="geometry"/> is kept only when valid;
        /// <paramref name="opponentAvatar"/> supplies the opponent's head position.
        /// </summary>
        public void SetTarget(DurakTable target, bool on, DurakTableLayout.Geometry geometry, PlayerAvatar opponentAvatar)
        {
            // A null target keeps the last table, so a release call with no table still lets the
            // camera glide back from the old one.
            if (target != null)
            {
                table = target;
            }

            // The view is wanted only with a table and valid geometry; invalid geometry releases
            // it but keeps the last valid one for the exit glide.
            wanted = on && target != null && geometry.Valid;
            if (geometry.Valid)
            {
                geo = geometry;
            }

            opponent = opponentAvatar;
        }

        /// <summary>
        /// Own fan pose in world space, placed relative to the camera; returns
        /// true once the camera is mostly at the seat.
        /// </summary>
        public bool FanFrame(out Vector3 position, out Quaternion rotation)
        {
            // The fan follows the camera, so it stays fixed in the frame while the camera glides.
            position = transform.TransformPoint(fanLocal);
            // The 180 degree turn makes the fan face the camera; the negative X tilt leans its top
            // away.
            rotation = transform.rotation * Quaternion.Euler(0f, 180f, 0f) * Quaternion.Euler(-fanTilt, 0f, 0f);
            // Past 0.35 the camera is mostly seated; HideSelf uses the same threshold on the
            // smoothed weight.
            return blend > 0.35f;
        }

        private void Awake()
        {
            // Only the last instance to wake is seen by AnyActive.
            instance = this;
            cam = GetComponent<Camera>();
            rig = GetComponent<ThirdPersonCamera>();
        }

        private void LateUpdate()
        {
            // Unscaled time keeps the glide running while the game is paused or slowed; a
            // near-zero blend time snaps in one frame.
            float step = blendSeconds > 0.01f ? Time.unscaledDeltaTime / blendSeconds : 1f;
            PlayerAvatar me = PlayerAvatar.Local;
            bool shouldBlend = wanted && me != null && me.IsSpawned && table != null && table.IsSpawned;
            blend = Mathf.MoveTowards(blend, shouldBlend ? 1f : 0f, step);

            // With no local player or table there is nothing to aim at, so the view drops at once
            // instead of gliding out.
            if (me == null || table == null || !table.IsSpawned)
            {
                blend = 0f;
            }

            // Restore runs every idle frame but does nothing after the first, since each flag it
            // undoes is already cleared.
            if (blend <= 0f)
            {
                Restore();
                // Clearing eyeInit makes the next entry start the smoothed eye at its raw position
                // instead of the old seat.
                eyeInit = false;
                return;
            }

            Vector3 target = EyePosition(me);
            // Pair 0 of a single-pair layout is the row nearest the viewer, used as the table aim
            // point.
            Vector3 tablePoint = DurakTableLayout.PairCenter(geo, 0, 1);
            Vector3 opponentHead = opponent != null && opponent.IsSpawned
                ? HeadOf(opponent, ref oppHeadOwner, ref oppHeadBone, ref oppHeadSearch)
                : geo.Center + geo.Forward * (geo.Radius + 0.6f) + Vector3.up * 0.4f;
            // 30 is half of a 60 degree field of view, used when no Camera is found.
            float halfFov = cam != null ? cam.fieldOfView * 0.5f : 30f;
            float pitch = Mathf.Clamp(
                TablePitch(
                    DownAngle(target, tablePoint),
                    DownAngle(target, opponentHead),
                    halfFov,
                    tableAboveFan,
                    opponentBelowTop,
                    pitchBias),
                minPitch, maxPitch);
            Vector3 ownFlat = Flat(tablePoint - target, geo.Forward);
            // The opponent's flat direction falls back to the table direction, so a head straight
            // above the eye gives no turn.
            Vector3 foeFlat = Flat(opponentHead - target, ownFlat);
            // Slerp of opposite vectors can cancel out; Flat then falls back to the table
            // direction.
            Vector3 bearing = Flat(Vector3.Slerp(ownFlat, foeFlat, yawToOpponent), ownFlat);
            // Only the yaw of the look rotation is kept, so the computed pitch stays and roll is
            // zero.
            Quaternion goal = Quaternion.Euler(pitch, Quaternion.LookRotation(bearing, Vector3.up).eulerAngles.y, 0f);

            float weight = Mathf.SmoothStep(0f, 1f, blend);
            // The camera moves from where ThirdPersonCamera left it this frame, so weight 1 means
            // fully at the seat and 0 leaves the rig untouched.
            transform.SetPositionAndRotation(
                Vector3.Lerp(transform.position, target, weight),
                Quaternion.Slerp(transform.rotation, goal, weight));

            // The block is only undone later if this component set it, so a block set elsewhere is
            // left alone.
            if (rig != null && !rig.InputBlocked)
            {
                rig.InputBlocked = true;
                inputBlockedByUs = true;
            }

            if (!cursorFreed)
            {
                ThirdPersonCamera.SetCursorFree(this, true);
                cursorFreed = true;
            }

            if (cam != null)
            {
                // A negative savedNear means no original is stored yet; it is recorded once per
                // active period.
                if (savedNear < 0f)
                {
                    savedNear = cam.nearClipPlane;
                }

                // The clip plane never moves further out than the original, so close table cards
                // are not clipped.
                cam.nearClipPlane = Mathf.Lerp(savedNear, Mathf.Min(savedNear, nearClip), weight);
            }

            HideSelf(me, weight > 0.35f);
        }

        /// <summary>Angle below horizontal from <paramref name="eye"/> to the point, degrees.</summary>
        public static float DownAngle(Vector3 eye, Vector3 point)
        {
            Vector3 delta = point - eye;
            float horizontal = new Vector2(delta.x, delta.z).magnitude;
            // A floor of 0.01 on the horizontal distance keeps a point straight below from
            // dividing by zero, giving about 90 degrees.
            return Mathf.Atan2(-delta.y, Mathf.Max(0.01f, horizontal)) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Pitch that puts the table row at <paramref name="aboveFan"/> of the
        /// lower frame half. If that is no steeper than the pitch keeping the
        /// opponent's head at <paramref name="belowTop"/> of the upper half,
        /// the result moves toward the latter by <paramref name="bias"/>.
        /// </summary>
        public static float TablePitch(
            float tableDown, float oppDown, float halfFov, float aboveFan, float belowTop, float bias)
        {
            // Example: table 40°, half fov 30, aboveFan 0.5 gives 25°; opponent -5° with belowTop
            // 0.85 gives 20.5°. Since 25 > 20.5 the table goal wins.
            float goalTable = tableDown - halfFov * aboveFan;
            float goalOpp = oppDown + halfFov * belowTop;
            // Only when both goals can be met together does bias pick a point between them;
            // otherwise the table has priority.
            return goalTable <= goalOpp ? Mathf.Lerp(goalTable, goalOpp, bias) : goalTable;
        }

        /// <summary>Horizontal unit direction of <paramref name="v"/>, else of the fallback, else world forward.</summary>
        private static Vector3 Flat(Vector3 v, Vector3 fallback)
        {
            v.y = 0f;
            if (v.sqrMagnitude < 0.000001f)
            {
                v = fallback;
                v.y = 0f;
            }

            return v.sqrMagnitude < 0.000001f ? Vector3.forward : v.normalized;
        }

        private Vector3 EyePosition(PlayerAvatar me)
        {
            // Scale is floored at 0.1 so a zero or flipped scale cannot collapse the offsets.
            float scale = Mathf.Max(0.1f, me.transform.lossyScale.y);
            Vector3 head = HeadOf(me, ref headOwner, ref headBone, ref headSearch);
            Vector3 intent = DurakTableLayout.PairCenter(geo, 0, 1) - head;
            intent.y = 0f;
            // Far from the table the eye leans toward it, up to maxLean.
            float forward = Mathf.Clamp(intent.magnitude - maxTableDistance, eyeForward * scale, Mathf.Max(eyeForward * scale, maxLean));
            Vector3 raw = head + Vector3.up * (eyeUp * scale) + geo.Forward * forward;

            // The loaded model's Head bone bobs as it idles, and the look-down
            // angle follows the eye, so a raw eye made the camera swing too.
            if (!eyeInit)
            {
                eyeSmoothed = raw;
                eyeVelocity = Vector3.zero;
                eyeInit = true;
            }

            eyeSmoothed = Vector3.SmoothDamp(eyeSmoothed, raw, ref eyeVelocity, 0.18f, Mathf.Infinity, Time.unscaledDeltaTime);
            // The seat really is moving (a step, a new seat): jump rather than drag behind it.
            if ((eyeSmoothed - raw).sqrMagnitude > 0.25f)
            {
                eyeSmoothed = raw;
            }

            return eyeSmoothed;
        }

        private static Vector3 HeadOf(PlayerAvatar avatar, ref PlayerAvatar owner, ref Transform bone, ref float nextHeadSearch)
        {
            // The bone is searched again when the avatar changes, or when it is lost or inactive,
            // and then at most once a second.
            if (owner != avatar || (bone == null || !bone.gameObject.activeInHierarchy) && Time.unscaledTime >= nextHeadSearch)
            {
                owner = avatar;
                nextHeadSearch = Time.unscaledTime + 1f;
                // Deep search, since the armature may be nested under extra root GameObjects.
                bone = DurakAvatarPose.FindDeep(avatar.transform, "Head");
            }

            if (bone != null)
            {
                return bone.position;
            }

            float scale = Mathf.Max(0.1f, avatar.transform.lossyScale.y);
            // With no Head bone the head is taken as 0.7 × scale above the avatar root.
            return avatar.transform.position + Vector3.up * (0.7f * scale);
        }

        /// <summary>Hides the own model's renderers while <paramref name="hide"/> holds.</summary>
        private void HideSelf(PlayerAvatar me, bool hide)
        {
            // On release or a changed avatar, every renderer hidden so far is shown again before
            // new ones are hidden.
            if (!hide || me != hiddenAvatar)
            {
                ShowSelf();
                if (!hide)
                {
                    return;
                }

                hiddenAvatar = me;
                nextHideRefresh = 0f;
            }

            // Renderers added later, such as a loaded model, are picked up every half second.
            if (Time.unscaledTime >= nextHideRefresh)
            {
                nextHideRefresh = Time.unscaledTime + 0.5f;
                // Only active renderers are collected; inactive ones are not hidden.
                foreach (Renderer renderer in me.GetComponentsInChildren<Renderer>(false))
                {
                    if (renderer != null && !hidden.Contains(renderer))
                    {
                        hidden.Add(renderer);
                    }
                }
            }

            for (int i = 0; i < hidden.Count; i++)
            {
                // Force-off is applied every frame so other code turning a renderer back on is
                // undone.
                if (hidden[i] != null && !hidden[i].forceRenderingOff)
                {
                    hidden[i].forceRenderingOff = true;
                }
            }
        }

        private void ShowSelf()
        {
            for (int i = 0; i < hidden.Count; i++)
            {
                if (hidden[i] != null)
                {
                    hidden[i].forceRenderingOff = false;
                }
            }

            // The list is cleared, so a renderer is never restored twice.
            hidden.Clear();
            hiddenAvatar = null;
        }

        private void Restore()
        {
            ShowSelf();
            if (inputBlockedByUs && rig != null)
            {
                rig.InputBlocked = false;
            }

            inputBlockedByUs = false;
            if (cursorFreed)
            {
                ThirdPersonCamera.SetCursorFree(this, false);
                cursorFreed = false;
            }

            if (savedNear >= 0f && cam != null)
            {
                cam.nearClipPlane = savedNear;
            }

            // Reset to -1 so the next activation stores the plane anew.
            savedNear = -1f;
        }

        private void OnDisable()
        {
            // Disabling mid-view still restores the renderers, input, cursor and clip plane.
            Restore();
        }

        private DurakTable table;
        private DurakTableLayout.Geometry geo;
        private PlayerAvatar opponent;
        private bool wanted;
        private float blend;
        private ThirdPersonCamera rig;
        private Camera cam;
        private bool inputBlockedByUs;
        private bool cursorFreed;
        private PlayerAvatar headOwner;
        private Transform headBone;
        private PlayerAvatar oppHeadOwner;
        private Transform oppHeadBone;
        private float headSearch;
        private float oppHeadSearch;
        private Vector3 eyeSmoothed;
        private Vector3 eyeVelocity;
        private bool eyeInit;
        private PlayerAvatar hiddenAvatar;
        private float nextHideRefresh;
        private static DurakSeatCamera instance;

        private float savedNear = -1f;
        private readonly List<Renderer> hidden = new List<Renderer>();
    }
}
