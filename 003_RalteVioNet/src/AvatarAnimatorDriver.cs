using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using UnityEngine;

namespace RalteVio.Net
{
    // Drives the avatar's Animator from networked state:
    //   base layer  — Speed / Seated / Lying / Grounded / VerticalSpeed parameters
    //                 (each only if the controller defines it);
    //   "Social"    — override layer at weight 0 by default; reactions, looping
    //                 dances, paired takes and bed poses cross-fade in and fade
    //                 out, then the layer is reset to its Empty state;
    //   "Jump"      — override layer keyed off the networked Airborne flag and
    //                 JumpSeq, so every peer sees every jump.
    // Missing layers or states are skipped and the base behaviour stays as is.
    public sealed class AvatarAnimatorDriver : MonoBehaviour
    {
        public const string SocialControllerResource = "RalteVio/Social/CP_Tripo_Social";
        public const string SocialLayerName = "Social";
        public const string JumpLayerName = "Jump";
        public const string EmptyStateName = "Empty";
        public const float ActionFadeSeconds = 0.2f;

        private const float ClipWalk = 1.6f;

        private PlayerAvatar avatar;
        private Animator animator;
        /// <summary>
        /// -1 means the controller has no such layer. Every layer call below checks for it first.
        /// </summary>
        private int socialLayer = -1, jumpLayer = -1;
        private float smoothed;
        private bool hasSpeed, hasSeated, hasLying, hasGrounded, hasVerticalSpeed, hasJump;

        private float socialWeight, jumpWeight;
        private ActionKind currentKind;
        private string currentClip;
        private int currentHash;
        private bool fadingOut;
        private bool initialized;

        // Edge-detection state (what was last applied):
        private int lastJumpSeq, lastPairPlay, lastLoop;
        private bool wasLying;
        private bool wasGettingUp;
        private float jumpBoostUntil;

        // Jump layer input — vertical speed from the position delta.
        private float lastY;
        private float verticalSpeed;

        // ---------------------------------------------------------------- API

        public enum ActionKind { None, Reaction, Dance, Pair, Bed }

        public string CurrentSocialClip => currentKind == ActionKind.None || fadingOut ? null : currentClip;
        public ActionKind CurrentActionKind => currentKind;
        public bool HasSocialLayer => socialLayer >= 0;
        public bool HasJumpLayer => jumpLayer >= 0;
        public bool JumpLayerActive => jumpWeight > 0.01f;
        public int ObservedJumps { get; private set; }

        // ------------------------------------------------------------ lifecycle

        private void Awake()
        {
            avatar = GetComponent<PlayerAvatar>();
            animator = GetComponentInChildren<Animator>();
            // In batch mode the Animator is disabled and Awake returns before CacheLayout. Update
            // then exits every frame.
            if (Application.isBatchMode && animator != null)
                animator.enabled = false; // no bone sampling in batch mode
            if (animator == null || !animator.enabled) return;

            // Put the layered social controller on the Animator once.
            RuntimeAnimatorController ctrl = null;
            // Resources.Load returns null when the asset is absent. Either way the existing
            // controller stays.
            try { ctrl = Resources.Load<RuntimeAnimatorController>(SocialControllerResource); }
            catch (System.Exception) { ctrl = null; } // load failed: keep the existing controller
            if (ctrl != null && animator.runtimeAnimatorController != ctrl)
                animator.runtimeAnimatorController = ctrl;
            CacheLayout();
        }

        private void OnEnable() { PlayerAvatar.EmotePlayed += OnEmote; }
        private void OnDisable() { PlayerAvatar.EmotePlayed -= OnEmote; }

        // -------------------------------------------------------------- layout

        private void CacheLayout()
        {
            // Flags and indices are reset first, so a repeated call after a controller swap keeps
            // nothing stale.
            hasSpeed = hasSeated = hasLying = hasGrounded = hasVerticalSpeed = hasJump = false;
            socialLayer = jumpLayer = -1;
            if (animator == null || animator.runtimeAnimatorController == null) return;
            foreach (var p in animator.parameters)
            {
                if (p.nameHash == SpeedId) hasSpeed = true;
                else if (p.nameHash == SeatedId) hasSeated = true;
                else if (p.nameHash == LyingId) hasLying = true;
                else if (p.nameHash == GroundedId) hasGrounded = true;
                else if (p.nameHash == VerticalSpeedId) hasVerticalSpeed = true;
                else if (p.nameHash == JumpId && p.type == AnimatorControllerParameterType.Trigger) hasJump = true;
            }
            socialLayer = animator.GetLayerIndex(SocialLayerName);
            jumpLayer = animator.GetLayerIndex(JumpLayerName);
            // Both top layers start at weight 0, so only the base layer shows until an action
            // begins.
            if (socialLayer >= 0) animator.SetLayerWeight(socialLayer, 0f);
            if (jumpLayer >= 0) animator.SetLayerWeight(jumpLayer, 0f);
        }

        // ------------------------------------------------------- main per-frame

        private void Update()
        {
            if (avatar == null || animator == null || !animator.enabled || !avatar.IsSpawned) return;
            float dt = Time.deltaTime;
            var social = avatar.Social.Value;

            float target = avatar.Speed.Value * 1.2307693f;
            // The change is capped at 8 units per second, so a sudden stop eases down. For
            // example, going from 4 to 0 takes 0.5 s.
            smoothed = Mathf.MoveTowards(smoothed, target, 8.0f * dt);
            var lying = avatar.IsLying;
            if (hasSpeed) animator.SetFloat(SpeedId, smoothed);
            if (hasSeated) animator.SetBool(SeatedId, avatar.IsSeated && !lying);
            if (hasLying) animator.SetBool(LyingId, lying);
            float y = transform.position.y;
            // lastY is not valid before the first frame, so no delta is taken then. The blend
            // factor is dt*12, about 0.2 per frame at 60 fps.
            if (dt > 0f && initialized)
                verticalSpeed = Mathf.Lerp(verticalSpeed, (y - lastY) / dt, Mathf.Clamp01(dt * 12f));
            lastY = y;
            if (hasGrounded) animator.SetBool(GroundedId, !social.Airborne);
            if (hasVerticalSpeed) animator.SetFloat(VerticalSpeedId, verticalSpeed);

            // The first frame only records the current counters, so a late joiner does not replay
            // old jumps or pair starts.
            if (!initialized)
            {
                // First apply for this avatar: adopt the current state silently.
                InitializeFrom(social, lying);
                return;
            }
            else
            {
                // --- jump (networked jump sequence edge) ---
                if (social.JumpSeq != lastJumpSeq)
                {
                    lastJumpSeq = social.JumpSeq;
                    ObservedJumps++;
                    if (hasJump) animator.SetTrigger(JumpId);
                    // This keeps the jump layer up for 0.35 s even if the Airborne flag is not
                    // seen as set.
                    jumpBoostUntil = Time.time + 0.35f;
                    // A dance/reaction on the Social layer would fight the jump
                    // pose; end it so only the jump layer moves.
                    if (currentKind == ActionKind.Dance || currentKind == ActionKind.Reaction) FadeOut();
                }

                // --- bed ---
                if (lying && !wasLying && !social.GettingUp) Play(BedClip("AN_Bed_LieDown"), ActionKind.Bed);
                if (social.GettingUp && !wasGettingUp) Play(BedClip("AN_Bed_GetUp"), ActionKind.Bed);
                // The fade runs only when a bed take is current, so a pair or dance started
                // meanwhile is not cut.
                if (!lying && wasLying && currentKind == ActionKind.Bed) FadeOut();
                wasLying = lying;
                wasGettingUp = social.GettingUp;

                // --- pair (one shared take per pair) ---
                if (social.PairPlay != lastPairPlay)
                {
                    lastPairPlay = social.PairPlay;
                    if (social.PairPlay != 0)
                        Play(PairActions.Clip(PairActions.UnpackKind(social.PairPlay),
                            PairActions.UnpackRole(social.PairPlay)), ActionKind.Pair);
                    else if (currentKind == ActionKind.Pair) FadeOut();
                }

                // --- looping solo emote / dance (0 = stop) ---
                if (social.LoopEmote != lastLoop)
                {
                    lastLoop = social.LoopEmote;
                    if (social.LoopEmote != 0)
                    {
                        var clip = EmoteCatalog.Clip(social.LoopEmote);
                        // The same dance already playing is not restarted.
                        if (currentClip != clip || currentKind != ActionKind.Dance) Play(clip, ActionKind.Dance);
                    }
                    else if (currentKind == ActionKind.Dance) FadeOut();
                }

                // Walking interrupts a reaction.
                if (currentKind == ActionKind.Reaction && smoothed > 0.4f) FadeOut();
            }

            UpdateSocialLayer(dt);
            UpdateJumpLayer(dt, social);

            // Faster base tempo only while moving and no social/jump layer is on top.
            bool topLayerActive = socialWeight > 0.01f || jumpWeight > 0.01f;
            // animator.speed scales every layer, which is why the faster tempo applies only when
            // no top layer is weighted in.
            animator.speed = !topLayerActive && smoothed > 0.1f ? 1.35f : 1f;
        }

        // Bed clips have a head-right variant: chosen when the seat anchor is the
        // "_R" sibling and the controller has that state, the base take otherwise.
        private string BedClip(string baseName)
        {
            // A negative SeatId means no seat, and the base clip is used.
            var seat = avatar != null && avatar.SeatId.Value >= 0 ? SeatAnchor.Find(avatar.SeatId.Value) : null;
            if (seat == null || !seat.name.EndsWith("_R")) return baseName;
            var right = baseName + "_HeadRight";
            // If the head-right state is missing, the base take plays instead of nothing.
            if (socialLayer < 0 || !animator.HasState(socialLayer, Animator.StringToHash(right)))
                return baseName;
            return right;
        }

        // Starting mid-session: show the current state without replaying its start.
        private void InitializeFrom(SocialNetState social, bool lying)
        {
            // Recording the current values means the next frame sees no edges for state that
            // already existed.
            initialized = true;
            lastJumpSeq = social.JumpSeq;
            lastPairPlay = social.PairPlay;
            lastLoop = social.LoopEmote;
            wasLying = lying;
            wasGettingUp = social.GettingUp;
            // Already lying: go straight to the lying idle instead of the lie-down.
            if (lying && !social.GettingUp) Play(BedClip("AN_Bed_LieIdle"), ActionKind.Bed);
            else if (social.LoopEmote != 0) Play(EmoteCatalog.Clip(social.LoopEmote), ActionKind.Dance);
            // One-shot reactions are never replayed when arriving mid-session.
        }

        // ----------------------------------------------------------- emote input

        private void OnEmote(PlayerAvatar who, int emoteId)
        {
            // EmotePlayed is static and fires for every avatar, so only events for this avatar
            // pass.
            if (who != avatar || animator == null || !animator.enabled) return;
            // Sitting / in a pair / airborne: never start a take.
            if (avatar.IsSeated || avatar.IsInPair || avatar.IsAirborne) return;
            var e = EmoteCatalog.Get(emoteId);
            if (e.Clip == null) return;
            // A repeat of the loop already running is ignored, so the dance does not restart from
            // its first frame.
            if (e.Loop && currentKind == ActionKind.Dance && currentClip == e.Clip && !fadingOut) return;
            Play(e.Clip, e.Category == EmoteCategory.Dance ? ActionKind.Dance : ActionKind.Reaction);
        }

        // ------------------------------------------------------------ controls

        // Cross-fades the social layer into the clip; false when the layer or
        // the state is missing.
        private bool Play(string clip, ActionKind kind)
        {
            // A missing layer or state leaves the current action untouched and returns false.
            if (socialLayer < 0 || string.IsNullOrEmpty(clip)) return false;
            int hash = Animator.StringToHash(clip);
            if (!animator.HasState(socialLayer, hash)) return false;
            animator.CrossFadeInFixedTime(hash, 0.15f, socialLayer, 0f);
            currentHash = hash;
            currentClip = clip;
            currentKind = kind;
            fadingOut = false;
            return true;
        }

        private void FadeOut()
        {
            // This only marks the fade. UpdateSocialLayer lowers the weight and clears the state
            // once it hits 0.
            if (currentKind != ActionKind.None) fadingOut = true;
        }

        // Smooth social-layer weight (0↔1, 0.2 s) + reset to Empty when it reaches 0.
        private void UpdateSocialLayer(float dt)
        {
            if (socialLayer < 0) return;

            // A finished lie-down hops into the matching lying idle; other
            // one-shots fade out shortly before their end.
            if (currentKind != ActionKind.None && !fadingOut && !animator.IsInTransition(socialLayer))
            {
                var info = animator.GetCurrentAnimatorStateInfo(socialLayer);
                bool isLieDown = currentHash == LieDownHash || currentHash == LieDownRightHash;
                // The idle is entered at 97% so the pose never holds the lie-down's last frame.
                if (isLieDown && info.shortNameHash == currentHash && info.normalizedTime >= 0.97f)
                {
                    string idleName = currentHash == LieDownRightHash
                        ? "AN_Bed_LieIdle_HeadRight" : "AN_Bed_LieIdle";
                    var idle = Animator.StringToHash(idleName);
                    // The head-right idle falls back to the plain idle. If neither exists, the
                    // lie-down simply stays.
                    if (!animator.HasState(socialLayer, idle))
                    {
                        idleName = "AN_Bed_LieIdle";
                        idle = LieIdleHash;
                    }
                    if (animator.HasState(socialLayer, idle))
                    {
                        animator.CrossFadeInFixedTime(idle, 0.12f, socialLayer, 0f);
                        currentHash = idle;
                        currentClip = idleName;
                    }
                }
                else if (info.shortNameHash == currentHash && !isLieDown && !info.loop && info.length > 0.01f)
                {
                    // One-shot has played its body: ease out before it ends.
                    var hold = 1 - Mathf.Min(ActionFadeSeconds, info.length * 0.3f) / info.length;
                    if (info.normalizedTime >= hold) FadeOut();
                }
            }

            var target = currentKind != ActionKind.None && !fadingOut ? 1f : 0f;
            // The rate is dt/0.2, so a full swing between 0 and 1 takes 0.2 s.
            socialWeight = Mathf.MoveTowards(socialWeight, target, dt / ActionFadeSeconds);
            animator.SetLayerWeight(socialLayer, socialWeight);
            // The layer jumps to Empty only once its weight is 0, so the reset is never visible.
            if (fadingOut && socialWeight <= 0f)
            {
                if (animator.HasState(socialLayer, EmptyHash))
                    animator.Play(EmptyHash, socialLayer, 0f);
                currentKind = ActionKind.None;
                currentClip = null;
                currentHash = 0;
                fadingOut = false;
            }
        }

        // Jump is keyed off the network airborne/jump signal, so every peer sees
        // the jump regardless of action, walk/run, or place.
        private void UpdateJumpLayer(float dt, SocialNetState social)
        {
            if (jumpLayer < 0) return;

            bool airborne = false;
            // A seated avatar never shows the jump layer.
            if (!avatar.IsSeated)
            {
                if (social.Airborne || Time.time < jumpBoostUntil)
                    airborne = true;
                else
                {
                    var info = animator.GetCurrentAnimatorStateInfo(jumpLayer);
                    int h = info.shortNameHash;
                    // Landing still counts as airborne until 70% of the clip.
                    if (h == JumpStartHash || h == JumpAirHash) airborne = true;
                    else if (h == JumpLandHash && info.normalizedTime < 0.7f) airborne = true;
                    if (animator.IsInTransition(jumpLayer))
                    {
                        int nh = animator.GetNextAnimatorStateInfo(jumpLayer).shortNameHash;
                        if (nh == JumpStartHash || nh == JumpAirHash || nh == JumpLandHash)
                            airborne = true;
                    }
                }
            }

            float target = airborne ? 1f : 0f;
            // The layer rises in 0.08 s and falls in 0.2 s, so take-off is snappier than the
            // release.
            jumpWeight = Mathf.MoveTowards(jumpWeight, target, dt / (airborne ? 0.08f : ActionFadeSeconds));
            animator.SetLayerWeight(jumpLayer, jumpWeight);
        }

        private static readonly int SpeedId = Animator.StringToHash("Speed");
        private static readonly int SeatedId = Animator.StringToHash("Seated");
        private static readonly int LyingId = Animator.StringToHash("Lying");
        private static readonly int GroundedId = Animator.StringToHash("Grounded");
        private static readonly int VerticalSpeedId = Animator.StringToHash("VerticalSpeed");
        private static readonly int JumpId = Animator.StringToHash("Jump");
        private static readonly int EmptyHash = Animator.StringToHash(EmptyStateName);
        private static readonly int JumpStartHash = Animator.StringToHash("AN_Jump_Start");
        private static readonly int JumpAirHash = Animator.StringToHash("AN_Jump_Air");
        private static readonly int JumpLandHash = Animator.StringToHash("AN_Jump_Land");
        private static readonly int LieDownHash = Animator.StringToHash("AN_Bed_LieDown");
        private static readonly int LieIdleHash = Animator.StringToHash("AN_Bed_LieIdle");
        private static readonly int LieDownRightHash = Animator.StringToHash("AN_Bed_LieDown_HeadRight");
    }
}
