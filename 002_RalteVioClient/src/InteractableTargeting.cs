/*
 * Chooses which interactable in front of the local player gets the prompt and the use key, and
 * sends the use request to the server. Track runs every frame to remember the furniture the player
 * last sat on. Pick scores reachable, visible interactables, with lower scores winning, and
 * Priority shrinks the score of a flush on that furniture for 20 seconds. HandlePrompt compares
 * the best item with the nearest seat and yields to the seat on a tie; Attach routes server
 * denials to a toast.
 */
using System.Collections.Generic;
using RalteVio.Net;
using RalteVio.Net.Interactables;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>
    /// Выбор интерактивного предмета перед локальным игроком и подсказка
    /// для него. Смыв унитаза, на котором игрок только что сидел,
    /// получает приоритет.
    /// </summary>
    public static class InteractableTargeting
    {
        private static Toast toast;
        /// <summary>
        /// Unscaled time of the last use request. HandlePrompt waits 0.3 seconds between requests.
        /// </summary>
        private static float lastRequest;
        private static PlacedFurniture lastSeatFurniture;
        /// <summary>
        /// Starts far in the past, so no flush priority applies before the player has ever sat
        /// down.
        /// </summary>
        private static float lastSeatTime = -999f;

        public const float FlushPrioritySeconds = 20f;

        public static Interactable Current { get; private set; }

        /// <summary>
        /// Каждый кадр запоминает мебель, на которой сидит локальный игрок.
        /// </summary>
        public static void Track()
        {
            PlayerAvatar avatar = PlayerAvatar.Local;
            if (avatar == null || !avatar.IsSpawned || !avatar.IsSeated)
                return;
            SeatAnchor seat = SeatAnchor.Find(avatar.SeatId.Value);
            // Overwritten on every seated frame and not cleared on standing, so the 20-second
            // window counts from the last seated frame.
            lastSeatFurniture = seat != null ? seat.GetComponentInParent<PlacedFurniture>() : null;
            lastSeatTime = Time.unscaledTime;
        }

        /// <summary>Множитель очков: смыв своего унитаза сразу после вставания — ближе.</summary>
        private static float Priority(Interactable it)
        {
            // A factor of 0.25 makes a flush on the furniture the player just left look four times
            // closer: a score of 2 becomes 0.5.
            if (it.action != InteractAction.Flush ||
                lastSeatFurniture == null)
            {
                return 1f;
            }
            if (Time.unscaledTime - lastSeatTime > FlushPrioritySeconds)
                return 1f;
            return it.transform.IsChildOf(lastSeatFurniture.transform)
                       ? 0.25f
                       : 1f;
        }

        /// <summary>Подписка на отказы сервера; они показываются тостом.</summary>
        public static void Attach(Toast toastView)
        {
            toast = toastView;
            // Removing the handler before adding it keeps a single subscription when Attach is
            // called more than once.
            InteractablesNet.LocalDenied -= OnDenied;
            InteractablesNet.LocalDenied += OnDenied;
        }

        private static void OnDenied(string reason)
        {
            if (toast != null)
                toast.Show(InteractRules.ReasonText(reason), 2.5f);
        }

        /// <summary>Выбор цели и подсказка; по нажатию — запрос к серверу. Если сиденье ближе — уступаем ему.</summary>
        public static bool HandlePrompt(PlayerAvatar avatar, SeatAnchor seat, bool ePressed,
                                        Text label)
        {
            // Cleared up front, so every early return leaves no current target.
            Current = null;
            if (avatar == null || label == null || avatar.IsSeated || avatar.IsMovementLocked)
                return false;
            Interactable objective = Pick(avatar, out float score);
            if (objective == null)
                return false;
            // The seat wins when its score is lower than or equal to the item's score.
            if (seat != null && SeatScore(avatar, seat) <= score)
                return false;
            Current = objective;
            label.text = objective.Prompt;
            // Requests are skipped for busy items and throttled to one per 0.3 seconds of unscaled
            // time.
            if (ePressed && !objective.Busy && 0.3f <= Time.unscaledTime - lastRequest)
            {
                lastRequest = Time.unscaledTime;
                // Flushing ends the flush priority at once by forgetting the seat furniture.
                if (objective.action == InteractAction.Flush)
                    lastSeatFurniture = null;
                string denial = InteractablesNet.Request(objective);
                if (denial != null)
                    OnDenied(denial);
            }
            return true;
        }

        /// <summary>
        /// Лучший предмет в досягаемости и на виду: при прицеливании — по
        /// лучу взгляда, иначе — по расстоянию и направлению взгляда.
        /// </summary>
        public static Interactable Pick(PlayerAvatar avatar, out float bestScore)
        {
            bestScore = float.MaxValue;
            if (avatar == null)
                return null;
            Interactable best = null;

            Vector3 feet = avatar.transform.position;
            Vector3 eye = feet + Vector3.up * 0.9f;
            bool aiming = LookTargeting.Active;
            RaycastHit aimHit = new RaycastHit();
            bool aimingGround = aiming && LookTargeting.TryHit(4f, out aimHit);
            Vector3 facing = Facing(avatar);

            IReadOnlyList<Interactable> all = Interactable.All;
            for (int i = 0; i < all.Count; i++)
            {
                Interactable it = all[i];
                if (it == null || !it.isActiveAndEnabled || !it.HasKey)
                    continue;
                Vector3 p = it.Point;
                if (!InteractRules.InReach(feet, p, it.MaxDistance))
                    continue;
                float score = aiming
                                  ? LookTargeting.Score(p, aimingGround, aimHit.point)
                                  : ThirdPersonScore(feet, p, facing);
                // A score of float.MaxValue from the scorer excludes the item.
                if (score == float.MaxValue)
                    continue;
                // Positive scores are multiplied by the priority. Negative scores are lowered
                // instead, by 10 × (1 − priority). For example, a prioritized flush at −1 becomes
                // −8.5, while other items keep their score.
                if (0f <= score)
                    score *= Priority(it);
                else
                    score -= 10f * (1f - Priority(it));
                if (score >= bestScore)
                    continue;
                // The line-of-sight check runs only for items that would already beat the current
                // best.
                if (!it.HasLineOfSight(eye))
                    continue;
                bestScore = score;
                best = it;
            }
            return best;
        }

        public static float SeatScore(PlayerAvatar avatar, SeatAnchor seat)
        {
            Vector3 seatPoint = seat.transform.position;
            if (LookTargeting.Active)
            {
                bool hit = LookTargeting.TryHit(4f, out RaycastHit ground);
                return LookTargeting.Score(seatPoint + Vector3.up * 0.1f, hit, ground.point);
            }
            return ThirdPersonScore(avatar.transform.position, seatPoint, Facing(avatar));
        }

        private static float ThirdPersonScore(Vector3 feet, Vector3 p, Vector3 facing)
        {
            Vector3 flat = p - feet;
            flat.y = 0f;
            float d = flat.magnitude;
            if (d < 0.05f)
                return 0f;
            float forward = 0f;
            if (facing.sqrMagnitude > 0.01f)
                forward = Vector3.Dot(facing, flat / d);
            // Distance weighted by direction. At 2 m, an item straight ahead scores 2, one to the
            // side scores 3.2, and one behind scores 4.4. Anything within 5 cm scores 0.
            return d * (1.6f - 0.6f * forward);
        }

        /// <summary>
        /// Sums the avatar and camera headings on the ground plane. When they cancel out, the zero
        /// vector makes ThirdPersonScore ignore direction.
        /// </summary>
        private static Vector3 Facing(PlayerAvatar avatar)
        {
            Vector3 facing = avatar.transform.forward;
            Camera camera = Camera.main;
            if (camera != null)
                facing += camera.transform.forward;
            facing.y = 0f;
            if (facing.sqrMagnitude <= 0.0001f)
                return Vector3.zero;
            return facing.normalized;
        }
    }
}
