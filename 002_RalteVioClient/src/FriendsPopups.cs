/*
 * Shows incoming friend requests and home invites from the friends service as a stack of cards,
 * with at most three on screen and the rest waiting in arrival order. Build must run first: it
 * creates the stack container and subscribes to the service events that feed Enqueue. Accept and
 * Decline disable a card's buttons and call the service, and the service callback removes the
 * card, which lets queued items the service still lists take the free slots. Update keeps the
 * cursor free while any card is visible, removes cards that have expired, and refreshes the invite
 * countdown.
 */
using System.Collections.Generic;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using UnityEngine;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>
    /// Всплывашки в правом верхнем углу: «N хочет дружить» и «N зовёт в гости».
    /// Запросы видны 15 секунд; одновременно — не больше трёх, остальные ждут очередь.
    /// Клик по всплывашке-приглашению уводит сразу в гости.
    /// </summary>
    public sealed class FriendsPopups : MonoBehaviour
    {
        private const int MaxVisible = 3;
        private const float RequestSeconds = 15f;

        private FriendsService service;
        private Toast toast;
        private RectTransform stack;
        private readonly List<Card> visible = new List<Card>();
        /// <summary>
        /// Holds the original DTOs. Each one is checked again with StillPending when it is taken
        /// from the queue, so entries that are no longer pending are dropped instead of shown.
        /// </summary>
        private readonly Queue<object> queue = new Queue<object>(); // FriendRequestDto или HomeInviteDto

        private sealed class Card
        {
            public string Id;
            public bool IsInvite;
            public GameObject Go;
            public Text Sub;
            /// <summary>
            /// Set only for requests. Invite cards keep 0 and disappear only when the service stops
            /// listing the invite.
            /// </summary>
            public float HideAt;
            public Button[] Buttons;
            /// <summary>
            /// Last countdown value written to Sub. It starts at -1 so the first Update normally
            /// writes the text, and later passes rewrite it only when the whole-second value
            /// changes.
            /// </summary>
            public int ShownLeft = -1;
        }

        public int VisibleCount => visible.Count;

        public bool IsShowing(string id)
        {
            foreach (var c in visible)
                if (c.Id == id) return true;
            return false;
        }

        public void Build(Transform overlay, FriendsService friendsService, Toast toastView)
        {
            service = friendsService;
            toast = toastView;

            stack = UiFactory.CreateRect("FriendPopups", overlay);
            UiFactory.Place(stack, new Vector2(0.5f, 1f), new Vector2(0f, -20f), new Vector2(760f, 396f));

            // Both event types go through the same Enqueue, so requests and invites share the
            // three slots and one FIFO queue.
            service.RequestArrived += q => Enqueue(q);
            service.InviteArrived += inv => Enqueue(inv);
        }

        private void Enqueue(object item)
        {
            if (visible.Count < MaxVisible) Show(item); else queue.Enqueue(item);
        }

        private void Show(object item)
        {
            var inv = item as HomeInviteDto;
            var req = item as FriendRequestDto;

            var card = new Card();
            CozySound.PlayUi("notify", 1f);
            card.IsInvite = inv != null;
            // IsInvite decides which pair of service calls Accept and Decline use later.
            card.Id = inv != null ? inv.Id : req.Id;

            var panel = UiKit.Panel("Popup_" + card.Id, stack, new Color(0.20f, 0.15f, 0.13f, 0.96f));
            card.Go = panel.gameObject;
            var accent = UiKit.Panel("Accent", panel.transform, UiKit.Accent);
            accent.sprite = UiKit.RoundedSmall;
            accent.raycastTarget = false;
            UiFactory.Place(accent.rectTransform, new Vector2(0f, 0.5f), new Vector2(12f, 0f), new Vector2(8f, 84f));

            var title = inv != null ? inv.DisplayName + " зовёт в гости" : req.DisplayName + " хочет дружить";
            var nameText = UiKit.Text("Title", panel.transform, title, 30, UiKit.Cream, TextAnchor.MiddleLeft);
            nameText.horizontalOverflow = HorizontalWrapMode.Overflow;
            UiFactory.Place(nameText.rectTransform, new Vector2(0f, 1f), new Vector2(36f, -12f), new Vector2(380f, 44f));

            card.Sub = UiKit.Text("Sub", panel.transform, string.Empty, 21, UiKit.Muted, TextAnchor.MiddleLeft);
            UiFactory.Place(card.Sub.rectTransform, new Vector2(0f, 0f), new Vector2(36f, 14f), new Vector2(400f, 34f));
            // Only requests get an ID line here. For invites Sub stays empty until Update writes
            // the countdown.
            if (req != null) card.Sub.text = "ID " + FriendCode.Format(req.FriendCode);

            Button accept, decline;
            if (inv != null)
            {
                decline = Btn(panel.transform, "Отказать", false, 14f, () => Decline(card));
                accept = Btn(panel.transform, "Принять", true, 166f, () => Accept(card));
            }
            else
            {
                decline = Btn(panel.transform, "Отклонить", false, 14f, () => Decline(card));
                accept = Btn(panel.transform, "Принять", true, 166f, () => Accept(card));
                // Request deadline on the unscaled clock, so pausing time does not stop it. For
                // example, a card shown at 100 s is removed at 115 s unless it is answered.
                card.HideAt = Time.unscaledTime + RequestSeconds;
            }
            // The order matters: Update treats a non-interactable Buttons[0], the accept button,
            // as a reply in progress.
            card.Buttons = new[] { accept, decline };

            visible.Add(card);
            Layout();
            UiKit.Appear(card.Go, 0f, new Vector2(0f, 40f), 0.94f, 0.35f).back = true;
            Debug.Log("[Cozy] friends popup: " + title);
        }

        private Button Btn(Transform parent, string label, bool primary, float right, UnityEngine.Events.UnityAction action)
        {
            var b = UiKit.Button("Btn_" + label, parent, label, primary, action);
            b.GetComponentInChildren<Text>().fontSize = 23;
            UiFactory.Place(b.transform as RectTransform, new Vector2(1f, 0.5f), new Vector2(-right, 0f),
                new Vector2(144f, 58f));
            return b;
        }

        private void Layout()
        {
            for (var i = 0; i < visible.Count; i++)
            {
                var rect = visible[i].Go.transform as RectTransform;
                // Card i sits i×124 units below the top: a 112-unit card plus a 12-unit gap, so
                // the third card is at -248. Any UiAppear animation on the card is given the new
                // slot position.
                UiFactory.Place(rect, new Vector2(0.5f, 1f), new Vector2(0f, -i * 124f),
                    new Vector2(760f, 112f));
                var appear = visible[i].Go.GetComponent<UiAppear>();
                if (appear != null) appear.Rebase(rect.anchoredPosition);
            }
        }

        private void SetBusy(Card card, bool busy)
        {
            foreach (var b in card.Buttons)
                if (b != null) b.interactable = !busy;
        }

        private void Accept(Card card)
        {
            // Disabling the buttons also makes Update skip this card until the service callback
            // calls Remove.
            SetBusy(card, true);
            if (card.IsInvite)
            service.AcceptInvite(card.Id, (ok, msg) =>
            {
                Remove(card);
                // Invites show a toast only on failure. A successful accept leaves the toast to
                // whatever the service does next.
                if (!ok && toast != null) toast.Show(msg, 4f);
            });
            else
            service.AcceptRequest(card.Id, (ok, msg) =>
            {
                Remove(card);
                // Requests show any non-null message, whether the call succeeded or failed.
                if (toast != null && msg != null) toast.Show(msg, 3f);
            });
        }

        /// <summary>Игрок кликнул по всплывашке — принять немедленно.</summary>
        public bool AutoAccept(string id)
        {
            foreach (var c in visible)
                if (c.Id == id)
                {
                    Accept(c);
                    return true;
                }
            return false;
        }

        private void Decline(Card card)
        {
            SetBusy(card, true);
            if (card.IsInvite)
            service.DeclineInvite(card.Id, (ok, msg) => Remove(card));
            else
            service.DeclineRequest(card.Id, (ok, msg) => Remove(card));
        }

        private void Remove(Card card)
        {
            // The early return makes a second Remove harmless, for example a service callback
            // arriving after Update has already removed the card.
            if (!visible.Remove(card)) return;
            if (card.Go != null) Destroy(card.Go);

            // Освободившееся место занимает первый ждущий — только если он ещё актуален
            while (visible.Count < MaxVisible && queue.Count > 0)
            {
                var next = queue.Dequeue();
                if (StillPending(next)) Show(next);
            }
            Layout();
        }

        private bool StillPending(object item)
        {
            var inv = item as HomeInviteDto;
            // Any item that is neither an invite nor a request counts as not pending.
            if (inv != null) return service.FindInvite(inv.Id) != null;
            var req = item as FriendRequestDto;
            return req != null && service.FindIncoming(req.Id) != null;
        }

        /// <summary>
        /// Releases this component's cursor claim so the camera does not stay in free-cursor mode.
        /// </summary>
        private void OnDestroy() { ThirdPersonCamera.SetCursorFree(this, false); }

        private void Update()
        {
            ThirdPersonCamera.SetCursorFree(this, visible.Count > 0);
            var now = Time.unscaledTime;
            // Iterates from the end because Remove shortens the list. Cards that Remove appends
            // from the queue land beyond the current index, so they are first checked on the next
            // frame.
            for (var i = visible.Count - 1; i >= 0; i--)
            {
                var c = visible[i];
                if (c.Buttons[0] != null && !c.Buttons[0].interactable) continue; // идёт ответ

                // Request cards are removed once their 15-second deadline passes or the service no
                // longer lists them as incoming.
                if (c.IsInvite)
                {
                    if (service.FindInvite(c.Id) == null) { Remove(c); continue; } // истекло на сервере
                    // Rounds up so the display never shows 0 while time remains. For example, 74.2
                    // seconds becomes 75 and is shown as "1:15".
                    var left = Mathf.CeilToInt(service.InviteSecondsLeft(c.Id));
                    if (left != c.ShownLeft)
                    {
                        c.ShownLeft = left;
                        c.Sub.text = "Принять — перейти в квартиру · ещё " + (left / 60) + ":" + (left % 60).ToString("00");
                    }
                }
                else if (now >= c.HideAt || service.FindIncoming(c.Id) == null)
                    Remove(c);
            }
        }
    }
}
