/*
 * Every frame, shows one interaction hint for the local avatar and turns E or Space presses into
 * stand, sit or lie requests. Update checks in a fixed order. No spawned avatar, furniture editing
 * or getting up clears the hint. A seated avatar gets the stand hint. Otherwise wardrobe handling,
 * then InteractableTargeting, then the chosen seat get the frame. Stand and sit requests share the
 * lastRequest throttle in CanRequest. Build must run first: until it creates the label, Update
 * does nothing.
 */
using RalteVio.Net;
using RalteVio.Shared;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>
    /// E — сесть или лечь на ближайшее место в радиусе; сидящему E / Пробел — встать.
    /// </summary>
    public sealed class InteractionPrompt : MonoBehaviour
    {
        /// <summary>
        /// Measured horizontally only. Height differences between the avatar and a seat are
        /// ignored.
        /// </summary>
        public const float PromptRadius = 1.5f;

        private Text label;
        private Toast toast;
        /// <summary>
        /// Unscaled time of the last accepted request. It is shared by stand and sit requests.
        /// </summary>
        private float lastRequest;

        public void Build(Transform canvas, Toast toastView)
        {
            toast = toastView;
            label = UiFactory.CreateText("InteractionPrompt", canvas, string.Empty, 30, UiFactory.TextLight, TextAnchor.MiddleCenter);
            UiFactory.Place(label.rectTransform, new Vector2(0.5f, 0f), new Vector2(0f, 270f), new Vector2(800f, 50f));
            label.gameObject.AddComponent<Shadow>().effectDistance = new Vector2(2f, -2f);
            // Denials are shown as a toast for 2.5 s. OnDestroy unsubscribes so the static event
            // does not keep this object alive.
            PlayerAvatar.LocalActionDenied += OnDenied;
            InteractableTargeting.Attach(toastView);
        }

        private void OnDestroy()
        {
            PlayerAvatar.LocalActionDenied -= OnDenied;
        }

        private void OnDenied(string action, string reason)
        {
            if (toast != null) toast.Show(DenyReasons.ToRussian(reason), 2.5f);
        }

        private void Update()
        {
            if (label == null) return;

            var avatar = PlayerAvatar.Local;
            if (avatar == null || !avatar.IsSpawned)
            {
                label.text = string.Empty;
                return;
            }

            // Режим переезда: подсказок нет.
            if (FurnitureEditor.IsEditing)
            {
                label.text = string.Empty;
                return;
            }

            var keyboard = Keyboard.current;
            var typing = UiFactory.IsTyping();
            // Key presses count only on the frame they happen, and never while a text field is
            // being typed into or when there is no keyboard.
            var eKey = keyboard != null && !typing && keyboard.eKey.wasPressedThisFrame;
            var spaceKey = keyboard != null && !typing && keyboard.spaceKey.wasPressedThisFrame;

            // Уже идёт подъём со стула: подсказка пропадает, а E дальше никуда не уходит.
            if (avatar.Social.Value.GettingUp)
            {
                label.text = string.Empty;
                return;
            }

            if (avatar.IsSeated)
            {
                // While this flag is set, the seated avatar gets no hint and E or Space does not
                // stand it up.
                if (DurakTablePanel.BlockStandKeys)
                {
                    label.text = string.Empty;
                    return;
                }
                label.text = "E / Пробел — встать";
                // CanRequest runs only on a press, so the throttle timestamp moves only when a key
                // is actually pressed.
                if ((eKey || spaceKey) && CanRequest())
                {
                    avatar.RequestStandRpc();
                }
                return;
            }

            // Wardrobe handling gets the throttled E; when it returns true, the seat prompt is
            // skipped for this frame. The seat below takes the same throttled E.
            var eRequest = eKey && CanRequest();
            if (WardrobeInteraction.Handle(avatar, label, eRequest))
            {
                return;
            }

            // Смотрим — выбираем по взгляду; иначе — по близости.
            var anchor = LookTargeting.Active
                ? FindLookedSeat(avatar.transform.position)
                : FindNearestSeat(avatar.transform.position);

            // Gets the raw eKey, not the throttled eRequest. When it returns true, the seat hint
            // and sit request are skipped.
            if (InteractableTargeting.HandlePrompt(avatar, anchor, eKey, label))
            {
                return;
            }

            if (anchor == null)
            {
                label.text = string.Empty;
                return;
            }
            // An occupied seat still shows its hint, even when movement is locked, but E does
            // nothing there.
            if (anchor.Occupied.Value)
            {
                label.text = "Место занято";
                return;
            }
            if (avatar.IsMovementLocked)
            {
                label.text = string.Empty;
                return;
            }
            label.text = anchor.IsLie ? "E — лечь" : "E — сесть";

            // Uses the eRequest computed before wardrobe handling, so both share one throttle
            // check per frame.
            if (eRequest)
            {
                avatar.RequestSitRpc(anchor.Id);
            }
        }

        private bool CanRequest()
        {
            // Example: a press at 10.0 s passes and stores 10.0. A press at 10.2 s is refused. A
            // press at 10.35 s passes.
            if (Time.unscaledTime - lastRequest < 0.3f) return false;
            lastRequest = Time.unscaledTime;
            return true;
        }

        /// <summary>
        /// Место, на которое нацелен взгляд, среди мест в радиусе PromptRadius; свободное важнее занятого.
        /// Возвращает null, когда подходящего места нет.
        /// </summary>
        private static SeatAnchor FindLookedSeat(Vector3 position)
        {
            // TryHit is given a reach of 3.5. When there is no hit, Score still runs with hasHit
            // false.
            var hasHit = LookTargeting.TryHit(3.5f, out var hit);
            SeatAnchor lookedAny = null;
            SeatAnchor nearestFree = null;
            var lookedBest = float.MaxValue;
            var freeBest = float.MaxValue;
            var anchors = SeatAnchor.All;
            for (var i = 0; i < anchors.Count; i++)
            {
                var anchor = anchors[i];
                if (anchor == null) continue;
                // дистанция считается по горизонтали
                var avatarPos = position;
                var anchorPos = anchor.transform.position;
                avatarPos.y = 0f;
                anchorPos.y = 0f;
                if (Vector3.Distance(avatarPos, anchorPos) > PromptRadius) continue;
                var score = LookTargeting.Score(anchor.transform.position + Vector3.up * 0.1f, hasHit, hit.point);
                // Score returns float.MaxValue for a seat that is not a candidate. Among the rest,
                // the lower score wins, and the first seat wins a tie.
                if (score == float.MaxValue) continue;
                if (score < lookedBest)
                {
                    lookedBest = score;
                    lookedAny = anchor;
                }
                if (!anchor.Occupied.Value && score < freeBest)
                {
                    freeBest = score;
                    nearestFree = anchor;
                }
            }
            // A free seat with any valid score beats a better-scored occupied one.
            return nearestFree != null ? nearestFree : lookedAny;
        }

        /// <summary>Ближайшее место в радиусе PromptRadius; свободное важнее занятого.</summary>
        private static SeatAnchor FindNearestSeat(Vector3 position)
        {
            SeatAnchor nearestAny = null;
            SeatAnchor nearestFree = null;
            // Starting at the radius means only seats within 1.5 can be picked. With <=, a later
            // seat in All wins a distance tie.
            var bestAny = PromptRadius;
            var bestFree = PromptRadius;
            var anchors = SeatAnchor.All;
            for (var i = 0; i < anchors.Count; i++)
            {
                var anchor = anchors[i];
                if (anchor == null) continue;
                var avatarPos = position;
                var anchorPos = anchor.transform.position;
                avatarPos.y = 0f;
                anchorPos.y = 0f;
                var distance = Vector3.Distance(avatarPos, anchorPos);
                if (distance <= bestAny)
                {
                    bestAny = distance;
                    nearestAny = anchor;
                }
                if (!anchor.Occupied.Value && distance <= bestFree)
                {
                    bestFree = distance;
                    nearestFree = anchor;
                }
            }
            // Example: occupied A at 0.8 and free B at 1.2 give nearestAny = A and nearestFree =
            // B, so B is returned.
            return nearestFree != null ? nearestFree : nearestAny;
        }

    }
}
