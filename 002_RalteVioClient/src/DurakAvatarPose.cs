/*
 * Keeps one additive animator layer per player avatar in a static map. For creates entries lazily
 * and timestamps each lookup, so Prune can drop entries whose avatar is gone or that have gone
 * unseen for 30 seconds. Refresh resolves the Animator, the layer index and the card-fan bone on
 * demand, and the getters, SetHolding and Play each rerun it so they adapt when the controller
 * changes. SetHolding and Play only set targets and crossfade states. The layer weight moves only
 * in Tick, which callers must run each frame, while Release zeroes it at once.
 */
using System.Collections.Generic;
using RalteVio.Net;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Аддитивный слой позы «Дурак» для аватара игрока. Держит слой, пока нужно,
    /// и не мешает локомоции.
    /// </summary>
    public sealed class DurakAvatarPose
    {
        public const string LayerName = "Durak";
        public const string HoldState = "AD_Tripo_Idle_Seated";
        public const string PlayState = "AD_Tripo_PlayCard";
        public const string DefendState = "AD_Tripo_DefendCard";
        public const string DrawState = "AD_Tripo_DrawCard";
        public const string VictoryState = "AD_Tripo_Victory";
        public const string DefeatState = "AD_Tripo_Defeat";
        public const string FanBone = "CardFanAnchor";
        public const float FadeSeconds = 0.3f;

        /// <summary>
        /// Keyed by avatar object. Entries stay until Prune removes them, and Prune ages them by
        /// lastSeen.
        /// </summary>
        static readonly Dictionary<PlayerAvatar, DurakAvatarPose> poses =
            new Dictionary<PlayerAvatar, DurakAvatarPose>();

        readonly PlayerAvatar avatar;
        Animator animator;
        RuntimeAnimatorController controller;
        Transform fanBone;
        float weight;
        /// <summary>
        /// -1 means there is no usable layer: no active Animator, no controller, no layer of this
        /// name, or a layer without the hold state. Most methods return early on it.
        /// </summary>
        int layer = -1;
        bool holding;
        float lastSeen;
        /// <summary>
        /// Unscaled time until which a victory or defeat reaction keeps the layer weighted up, even
        /// when not holding.
        /// </summary>
        float reactionUntil;
        /// <summary>
        /// Limits the recursive bone search to at most once per second while the bone is missing or
        /// inactive.
        /// </summary>
        float nextBoneSearch;

        private DurakAvatarPose(PlayerAvatar a) { avatar = a; }

        /// <summary>Поза для аватара (создаётся лениво).</summary>
        public static DurakAvatarPose For(PlayerAvatar avatar)
        {
            if (avatar == null) return null;
            DurakAvatarPose pose;
            if (!poses.TryGetValue(avatar, out pose))
            {
                pose = new DurakAvatarPose(avatar);
                poses[avatar] = pose;
            }
            // Every lookup refreshes the timestamp, so an avatar stays in the map as long as
            // something asks for its pose at least once every 30 seconds.
            pose.lastSeen = Time.unscaledTime;
            return pose;
        }

        public bool HasLayer
        {
            get { Refresh(); return layer >= 0; }
        }

        /// <summary>Якорь веера — с 0.5 веса.</summary>
        public Transform FanAnchor
        {
            // The bone is returned only once the layer has faded in at least halfway, so callers
            // get null while the avatar is still mostly in its own pose.
            get { Refresh(); return layer >= 0 && weight >= 0.5f ? fanBone : null; }
        }

        void Refresh()
        {
            if (avatar == null) return;
            if (animator == null) animator = avatar.GetComponentInChildren<Animator>();
            // Clearing the cached controller as well forces the layer index to be recomputed when
            // an active Animator returns.
            if (animator == null || !animator.isActiveAndEnabled) { layer = -1; controller = null; return; }

            // Comparing against the cached controller makes the layer lookup run only when the
            // controller is swapped, not on every call.
            if (animator.runtimeAnimatorController != controller)
            {
                controller = animator.runtimeAnimatorController;
                layer = controller != null ? animator.GetLayerIndex(LayerName) : -1;
                // A layer with the right name but without the hold state is treated as absent.
                if (layer >= 0 && !animator.HasState(layer, Animator.StringToHash(HoldState)))
                    layer = -1;
                // Resetting the throttle makes the bone search run on this same call for the new
                // controller.
                fanBone = null;
                nextBoneSearch = 0f;
            }

            if (fanBone == null || !fanBone.gameObject.activeInHierarchy)
            {
                if (Time.unscaledTime >= nextBoneSearch)
                {
                    nextBoneSearch = Time.unscaledTime + 1f;
                    fanBone = FindDeep(avatar.transform, FanBone);
                }
            }
        }

        /// <summary>Слой сразу в позу "держу" — чтобы повесить веер. При выключении
        /// вес гасится не резко: плавный спад через Tick.</summary>
        public void SetHolding(bool on)
        {
            Refresh();
            if (layer < 0) return;
            if (on && !holding)
                animator.CrossFadeInFixedTime(HoldState, 0.25f, layer, 0f);
            holding = on;
        }

        /// <summary>Короткая реплика игрового действия: разыграть, отбиться, взять,
        /// победить.</summary>
        public void Play(string state)
        {
            Refresh();
            if (layer < 0 || string.IsNullOrEmpty(state)) return;
            var hash = Animator.StringToHash(state);
            if (!animator.HasState(layer, hash)) return;
            animator.CrossFadeInFixedTime(hash, 0.15f, layer, 0f);
            // Only victory and defeat keep the weight up after the clip starts. Other states get
            // weight only while holding is on.
            if (state == VictoryState || state == DefeatState)
                reactionUntil = Time.unscaledTime + 3.2f;
        }

        /// <summary>Вес слоя тянется к цели, чтобы посадка не щёлкала.</summary>
        public void Tick(float dt)
        {
            if (layer < 0 || animator == null) return;
            bool want = holding || Time.unscaledTime < reactionUntil;
            // The weight moves at 1/FadeSeconds per second. With dt 0.016 the step is about 0.053,
            // so going from 0 to 1 takes about 0.3 s.
            weight = Mathf.MoveTowards(weight, want ? 1f : 0f, dt / FadeSeconds);
            animator.SetLayerWeight(layer, weight);
        }

        /// <summary>Уход из-за стола: аватар снова ходит своим ходом.</summary>
        public void Release()
        {
            holding = false;
            // Clearing reactionUntil stops a pending victory or defeat from raising the weight
            // again on the next Tick.
            reactionUntil = 0f;
            if (layer >= 0 && animator != null)
            {
                // The weight drops at once here instead of fading through Tick.
                weight = 0f;
                animator.SetLayerWeight(layer, 0f);
            }
        }

        /// <summary>Забрать пропавших — чтобы гости не копили записи.</summary>
        public static void Prune()
        {
            List<PlayerAvatar> gone = null;
            foreach (var kv in poses)
            {
                // Unity's overloaded equality makes destroyed avatars compare equal to null, so
                // they count as gone.
                if (kv.Key == null || Time.unscaledTime - kv.Value.lastSeen > 30f)
                {
                    if (gone == null) gone = new List<PlayerAvatar>();
                    gone.Add(kv.Key);
                }
            }
            // Removal happens after the loop because the dictionary cannot change while it is
            // being enumerated.
            if (gone == null) return;
            for (int i = 0; i < gone.Count; i++)
            {
                DurakAvatarPose pose;
                // Release runs only for avatars that still exist. Destroyed ones are just removed.
                if (poses.TryGetValue(gone[i], out pose) && gone[i] != null) pose.Release();
                poses.Remove(gone[i]);
            }
        }

        /// <summary>Поиск кости в глубину.</summary>
        public static Transform FindDeep(Transform root, string name)
        {
            if (root == null) return null;
            // The search is depth-first, checking the parent before its children. The first exact
            // name match wins.
            if (root.name == name) return root;
            for (int i = 0; i < root.childCount; i++)
            {
                var found = FindDeep(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>Высота головы аватара для надписей.</summary>
        public static Vector3 HeadPosition(PlayerAvatar avatar)
        {
            if (avatar == null) return Vector3.zero;
            var head = FindDeep(avatar.transform, "Head");
            // Scale is floored at 0.1. For example, with scale 1 and no Head bone, the fallback
            // point is 0.8 units above the root.
            float h = Mathf.Max(0.1f, avatar.transform.lossyScale.y);
            return head != null ? head.position : avatar.transform.position + Vector3.up * (0.8f * h);
        }
    }
}
