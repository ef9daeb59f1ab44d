/*
 * Builds and drives a modal friends overlay: Build creates the card, ID strip, add field, status
 * line and a scrolling list once, leaves it hidden and subscribes to the service's Changed event.
 * While the panel is open, the list is redrawn by Rebuild, which runs from Open, from Changed and
 * from a half-second poll in Update. Each Rebuild builds a signature string from the service state
 * plus the local confirm and busy sets, and only tears down and recreates rows when that string
 * differs from the last one drawn. Row buttons call service methods whose callbacks clear busy
 * marks and write the status line, so the new state appears on the next signature check. Build
 * must run before Open, OnAdd or AutoAdd, because they use the fields it sets.
 */
using System;
using System.Collections.Generic;
using RalteVio.Net;
using RalteVio.Shared;
using RalteVio.Shared.Protocol;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RalteVio.Client
{
    /// <summary>
    /// «Friends». See your code, add friends, answer requests, call them home.
    /// </summary>
    public sealed class FriendsPanel : MonoBehaviour
    {
        /// <summary>
        /// Presence dot colour for online friends; Labels uses OfflineDot for everyone else.
        /// </summary>
        static readonly Color Online = new Color(0.46f, 0.86f, 0.44f, 1f);
        static readonly Color OfflineDot = new Color(0.62f, 0.56f, 0.52f, 0.8f);
        /// <summary>
        /// Colour of the section header text drawn by Header.
        /// </summary>
        static readonly Color Section = new Color(1f, 0.78f, 0.6f, 1f);

        FriendsService service;
        Toast toast;
        GameObject root;
        Text myIdText;
        InputField addField;
        Button addButton;
        Text statusText;
        RectTransform content;
        ScrollRect scroll;
        /// <summary>
        /// Signature of the state last drawn; setting it to null makes the next Rebuild redraw even
        /// if nothing changed.
        /// </summary>
        string signature;
        /// <summary>
        /// Unscaled time of the next poll in Update; it starts at 0, so the first Update after
        /// opening checks at once.
        /// </summary>
        float nextSignatureCheck;

        // A second tap confirms removal so a stray press does not do it.
        readonly Dictionary<string, float> confirmRemove = new Dictionary<string, float>();
        /// <summary>
        /// Ids (invite, request or friend) with a service call in flight. An id is added before the
        /// call and removed in its callback whatever the result, and rows for a busy id get
        /// non-interactable buttons.
        /// </summary>
        readonly HashSet<string> busyIds = new HashSet<string>();

        /// <summary>
        /// False before Build, because root is still null then.
        /// </summary>
        public bool IsOpen => root != null && root.activeSelf;
        /// <summary>
        /// Empty before Build, so callers can read it at any time.
        /// </summary>
        public string Status => statusText != null ? statusText.text : string.Empty;

        /// <summary>
        /// Sizes and offsets are in the canvas's reference pixels; the panel ends hidden, and the
        /// Changed subscription made here is dropped in OnDestroy.
        /// </summary>
        public void Build(Transform overlay, FriendsService friendsService, Toast toastView)
        {
            service = friendsService;
            toast = toastView;

            var rootImage = UiFactory.CreatePanel("FriendsPanel", overlay, new Color(0.06f, 0.04f, 0.04f, 0.50f));
            UiFactory.Stretch(rootImage.rectTransform);
            root = rootImage.gameObject;

            var card = UiKit.Panel("Card", rootImage.transform, UiKit.Card);
            var rect = card.rectTransform;
            UiFactory.Place(rect, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(900, 900));
            UiKit.Appear(card.gameObject, 0f, new Vector2(0f, -30f), 0.96f, 0.35f).back = true;

            var title = UiKit.Text("Title", rect, "Друзья", 46, UiKit.Cream, TextAnchor.MiddleLeft);
            UiFactory.Place(title.rectTransform, new Vector2(0f, 1f), new Vector2(44, -24), new Vector2(500, 60));
            UiKit.Shadow(title, 2f, 0.4f);

            var close = UiKit.Button("Close", rect, "Закрыть", false, Close);
            close.GetComponentInChildren<Text>().fontSize = 24;
            UiFactory.Place((RectTransform)close.transform, new Vector2(1f, 1f), new Vector2(-40, -28), new Vector2(170, 54));

            // --- Mine ----------------------------------------------------------------------
            var mine = UiKit.Panel("MyId", rect, UiKit.CardLight);
            UiFactory.Place(mine.rectTransform, new Vector2(0.5f, 1f), new Vector2(0, -100), new Vector2(812f, 76));

            myIdText = UiKit.Text("MyIdText", mine.transform, "Мой ID: …", 30, UiKit.Cream, TextAnchor.MiddleLeft);
            UiFactory.Place(myIdText.rectTransform, new Vector2(0f, 0.5f), new Vector2(22, 0), new Vector2(540, 60));

            var copy = UiKit.Button("Copy", mine.transform, "Скопировать", false, CopyMyId);
            copy.GetComponentInChildren<Text>().fontSize = 24;
            UiFactory.Place((RectTransform)copy.transform, new Vector2(1f, 0.5f), new Vector2(-12, 0), new Vector2(220, 56));

            // --- Add -----------------------------------------------------------------------
            addField = UiKit.Input("AddField", rect, "ID друга, например #K7M-X4R", string.Empty);
            // Caps the raw text at 12 characters before it reaches SendRequest.
            addField.characterLimit = 12;
            UiFactory.Place((RectTransform)addField.transform, new Vector2(0f, 1f), new Vector2(44, -192), new Vector2(570, 66));
            // Submit on Enter as well as Add. Only runs on end-edit (commit),
            // so typing and taps are unaffected.
            addField.onEndEdit.AddListener(_ =>
            {
                // Keyboard.current is null when no keyboard is present, and then Enter never
                // submits. End-edit also fires when focus leaves by a click, so the key check
                // keeps a click-away from sending a request.
                var kb = UnityEngine.InputSystem.Keyboard.current;
                if (kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame))
                {
                    OnAdd();
                }
            });

            // OnAdd disables this button while a request is pending and enables it again in the
            // callback.
            addButton = UiKit.Button("Add", rect, "Добавить", true, OnAdd);
            UiFactory.Place((RectTransform)addButton.transform, new Vector2(1f, 1f), new Vector2(-44, -192), new Vector2(228, 66));

            statusText = UiKit.Text("Status", rect, string.Empty, 23, UiKit.Muted, TextAnchor.MiddleLeft);
            UiFactory.Place(statusText.rectTransform, new Vector2(0f, 1f), new Vector2(48, -264), new Vector2(810, 34));

            // --- List ----------------------------------------------------------------------
            var listBox = UiKit.Panel("List", rect, new Color(0f, 0f, 0f, 0.16f));
            UiFactory.Place(listBox.rectTransform, new Vector2(0.5f, 0f), new Vector2(0, 36), new Vector2(812f, 560f));

            // The viewport is inset 10 px inside the list box, and its RectMask2D clips rows that
            // scroll outside it.
            var viewport = UiFactory.CreateRect("Viewport", listBox.rectTransform);
            UiFactory.Stretch(viewport);
            viewport.offsetMin = new Vector2(10, 10);
            viewport.offsetMax = new Vector2(-10, -10);
            viewport.gameObject.AddComponent<RectMask2D>();

            // Anchored to the top and stretched across the width, with a top pivot, so extra
            // height grows downward; the ContentSizeFitter replaces the zero height with the rows'
            // preferred total.
            content = UiFactory.CreateRect("Content", viewport);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.sizeDelta = Vector2.zero;

            // Rows get the full width and the fixed height that Row sets on their LayoutElement,
            // with 8 px gaps between them.
            var layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = 8f;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            scroll = listBox.gameObject.AddComponent<ScrollRect>();
            scroll.viewport = viewport;
            scroll.content = content;
            scroll.horizontal = false;
            scroll.vertical = true;
            // Clamped stops the list from scrolling past its first or last row.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;

            root.SetActive(false);

            service.Changed += OnChanged;
        }

        /// <summary>
        /// Also clears the modal flag, in case the panel is destroyed while open.
        /// </summary>
        void OnDestroy()
        {
            if (service != null)
            {
                service.Changed -= OnChanged;
            }
            UiFactory.SetModal(this, false);
        }

        // -----------------------------------------------------------------------------------

        public void Open()
        {
            // Does nothing before Build or when the panel is already showing.
            if (root == null || IsOpen)
            {
                return;
            }

            root.SetActive(true);
            // Moves the panel to the end of the overlay's children so it draws above them.
            root.transform.SetAsLastSibling();
            UiFactory.SetModal(this, true);

            // Only live while the panel is open.
            service.PanelOpen = true;
            service.RefreshNow();

            // Frees and shows the cursor so rows can be clicked; Close leaves the cursor as it is.
            if (Cursor.lockState != CursorLockMode.None)
            {
                Cursor.lockState = CursorLockMode.None;
            }
            Cursor.visible = true;
            if (EventSystem.current != null)
            {
                // Clears the selection so no earlier UI element keeps keyboard focus.
                EventSystem.current.SetSelectedGameObject(null);
            }

            statusText.text = string.Empty;
            // Forces a full redraw on open even when the state matches what was drawn before
            // closing.
            signature = null;
            Rebuild();
            Debug.Log("[Cozy] friends panel open");
        }

        public void Close()
        {
            if (!IsOpen)
            {
                return;
            }
            root.SetActive(false);
            UiFactory.SetModal(this, false);
            service.PanelOpen = false;
            // Pending remove confirmations are dropped, so a reopened panel shows the plain remove
            // label again; busyIds is kept because its callbacks may still be pending and will
            // clear it.
            confirmRemove.Clear();
            Debug.Log("[Cozy] friends panel closed");
        }

        public void Toggle()
        {
            if (IsOpen)
            {
                Close();
            }
            else
            {
                Open();
            }
        }

        void SetStatus(string text)
        {
            if (statusText != null)
            {
                // A null message clears the line instead of failing.
                statusText.text = text ?? string.Empty;
            }
        }

        // -----------------------------------------------------------------------------------

        void CopyMyId()
        {
            // The code stays empty until the service has loaded it, so the user gets a wait
            // message instead of an empty clipboard.
            if (string.IsNullOrEmpty(service.MyFriendCode))
            {
                SetStatus("ID ещё загружается…");
                return;
            }
            // Copies the formatted code, the same form shown in the ID strip.
            GUIUtility.systemCopyBuffer = FriendCode.Format(service.MyFriendCode);
            SetStatus("ID скопирован: " + FriendCode.Format(service.MyFriendCode) + ". Отправь его другу.");
        }

        /// <summary>
        /// Called by the Add button, the Enter handler and AutoAdd. Text made only of spaces is
        /// rejected, but the untrimmed text is passed on. The field is cleared only on success, so
        /// a mistyped code stays for correction.
        /// </summary>
        public void OnAdd()
        {
            string raw = addField.text;
            if (string.IsNullOrEmpty(raw) || raw.Trim().Length == 0)
            {
                SetStatus("Введи ID друга, например #K7M-X4R.");
                return;
            }
            addButton.interactable = false;
            SetStatus("Отправляем запрос…");
            service.SendRequest(raw, (ok, msg) =>
            {
                addButton.interactable = true;
                SetStatus(msg);
                if (ok)
                {
                    addField.text = string.Empty;
                }
            });
        }

        /// <summary>
        /// Events that arrive while closed are ignored; Open redraws anyway.
        /// </summary>
        void OnChanged()
        {
            if (!IsOpen)
            {
                return;
            }
            Rebuild();
        }

        /// <summary>
        /// Polls on unscaled time, so it still runs when timeScale is 0. It picks up changes that
        /// raise no event, such as the invite countdown, the end of a 3-second confirm window,
        /// cooldowns and busy flags changed by callbacks.
        /// </summary>
        void Update()
        {
            if (!IsOpen)
            {
                return;
            }
            if (Time.unscaledTime >= nextSignatureCheck)
            {
                nextSignatureCheck = Time.unscaledTime + 0.5f;
                Rebuild();
            }
        }

        /// <summary>
        /// Encodes everything the rows display, so equal strings mean an identical list. Invite
        /// time is bucketed by ten seconds: 125 s left gives ceil(12.5) = 13, 120 s gives 12. The
        /// list therefore redraws about every ten seconds, and the mm:ss text moves in those steps.
        /// </summary>
        string Signature()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(service.MyFriendCode).Append('|').Append(service.CanInvite).Append('|').Append(service.FriendsLoaded).Append('|');
            foreach (var i in service.Invites) sb.Append("i").Append(i.Id).Append(busyIds.Contains(i.Id)).Append(Mathf.CeilToInt(service.InviteSecondsLeft(i.Id) / 10f)).Append(';');
            foreach (var r in service.Incoming) sb.Append("q").Append(r.Id).Append(busyIds.Contains(r.Id)).Append(';');
            // The confirm flag uses the same test as FriendRow, so when a 3-second window ends the
            // signature changes and the button label switches back on the next poll.
            foreach (var f in service.Friends) sb.Append("f").Append(f.UserId).Append(f.DisplayName).Append(f.Online).Append(f.Status).Append(f.HomeId).Append(f.HostDisplayName).Append(service.InviteCoolingDown(f.UserId)).Append(confirmRemove.ContainsKey(f.UserId) && Time.unscaledTime < confirmRemove[f.UserId]).Append(busyIds.Contains(f.UserId)).Append(';');
            foreach (var o in service.Outgoing) sb.Append("o").Append(o.Id).Append(busyIds.Contains(o.Id)).Append(';');
            return sb.ToString();
        }

        /// <summary>
        /// Draws the sections in this order: invites, incoming requests, friends, outgoing
        /// requests. Empty sections are left out, except the friends header, which always appears.
        /// </summary>
        void Rebuild()
        {
            string wanted = Signature();
            if (wanted == signature)
            {
                return;
            }
            signature = wanted;

            myIdText.text = "Мой ID: " + (string.IsNullOrEmpty(service.MyFriendCode)
                ? "…"
                : FriendCode.Format(service.MyFriendCode));

            // Children only: `content` is the list root and carries the
            // layout groups. Old rows are hidden at once so they do not draw
            // on top of the fresh ones before they are destroyed.
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                // Destroy only takes effect at the end of the frame, so the row is hidden first as
                // the comment above explains.
                GameObject go = content.GetChild(i).gameObject;
                go.SetActive(false);
                Destroy(go);
            }

            if (service.Invites.Count > 0)
            {
                Header("Зовут в гости");
                foreach (var inv in service.Invites)
                {
                    InviteRow(inv);
                }
            }

            if (service.Incoming.Count > 0)
            {
                Header("Хотят дружить");
                foreach (var req in service.Incoming)
                {
                    IncomingRow(req);
                }
            }

            int online = service.OnlineCount;
            // With 5 friends and 2 online the header reads "Друзья · 2 в сети из 5"; with none it
            // is just "Друзья".
            Header(service.Friends.Count == 0
                ? "Друзья"
                : "Друзья · " + online + " в сети из " + service.Friends.Count);

            // Checked before the count, so an unloaded list shows a loading note rather than the
            // empty-account text.
            if (!service.FriendsLoaded)
            {
                // Not loaded yet; say so instead of implying an empty account.
                Note("Загружаем…");
            }
            else if (service.Friends.Count == 0)
            {
                Note("Пока никого. Скопируй свой ID и отправь другу — или добавь друга по его ID.");
            }
            else
            {
                // The note is shown only when someone is online and could have been invited.
                if (!service.CanInvite && online > 0)
                {
                    // Say once rather than per row that inviting is unavailable here.
                    Note("Звать в гости можно из своей квартиры.");
                }
                foreach (var f in service.Friends)
                {
                    FriendRow(f);
                }
            }

            if (service.Outgoing.Count > 0)
            {
                Header("Ждём ответа");
                foreach (var req in service.Outgoing)
                {
                    OutgoingRow(req);
                }
            }
        }

        // --- Rows --------------------------------------------------------------------------

        RectTransform Row(string name, float height, Color color)
        {
            // Every row is parented to content; setting min and preferred height to the same value
            // gives it a fixed height in the vertical layout.
            var row = UiKit.Panel(name, content, color);
            var le = row.gameObject.AddComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
            return row.rectTransform;
        }

        void Header(string text)
        {
            // A transparent row, so only the header text shows.
            var row = Row("Header", 44, new Color(0, 0, 0, 0));
            var t = UiKit.Text("Text", row, text, 25, Section, TextAnchor.LowerLeft);
            UiFactory.Stretch(t.rectTransform);
            t.rectTransform.offsetMin = new Vector2(8, 4);
        }

        void Note(string text)
        {
            var row = Row("Note", 60, new Color(0, 0, 0, 0));
            var t = UiKit.Text("Text", row, text, 23, UiKit.Muted, TextAnchor.MiddleLeft);
            UiFactory.Stretch(t.rectTransform);
            t.rectTransform.offsetMin = new Vector2(8, 0);
        }

        /// <summary>Name + small muted subtitle, optionally with a presence dot.</summary>
        void Labels(RectTransform row, string name, string sub, Color subColor, bool dot, bool online)
        {
            // Text starts 18 px in, or 50 px when a dot is drawn, which clears the 18 px dot
            // placed at 20.
            float left = 18f;
            if (dot)
            {
                var d = UiKit.Panel("Dot", row, online ? Online : OfflineDot);
                d.sprite = UiKit.RoundedSmall;
                d.raycastTarget = false;
                UiFactory.Place(d.rectTransform, new Vector2(0f, 0.5f), new Vector2(20, 12), new Vector2(18, 18));
                left = 50f;
            }

            var t1 = UiKit.Text("Name", row, name, 29, UiKit.Cream, TextAnchor.MiddleLeft);
            // Long names run on past the 380 px box instead of wrapping into the subtitle.
            t1.horizontalOverflow = HorizontalWrapMode.Overflow;
            UiFactory.Place(t1.rectTransform, new Vector2(0f, 1f), new Vector2(left, -6), new Vector2(380, 38));

            var t2 = UiKit.Text("Sub", row, sub, 21, subColor, TextAnchor.MiddleLeft);
            UiFactory.Place(t2.rectTransform, new Vector2(0f, 0f), new Vector2(left, 6), new Vector2(420, 30));
        }

        /// <summary>
        /// The button's anchor is set right pixels in from the row's right edge. Callers chain
        /// buttons from the right: a 150 px button at 12 and the next at 172, which is 12 + 150 + a
        /// 10 px gap.
        /// </summary>
        Button RowButton(RectTransform row, string label, bool primary, float right, float width, UnityEngine.Events.UnityAction action)
        {
            var b = UiKit.Button("Btn_" + label, row, label, primary, action);
            b.GetComponentInChildren<Text>().fontSize = 22;
            UiFactory.Place((RectTransform)b.transform, new Vector2(1f, 0.5f), new Vector2(-right, 0), new Vector2(width, 52));
            return b;
        }

        // --- Invite from home -------------------------------------------------------------

        void InviteRow(HomeInviteDto inv)
        {
            var row = Row("Invite_" + inv.Id, 80, new Color(0.93f, 0.6f, 0.43f, 0.22f));

            // Seconds are rounded up and split into minutes and seconds: 125.3 s becomes 126,
            // shown as 2:06.
            int secs = Mathf.CeilToInt(service.InviteSecondsLeft(inv.Id));
            Labels(row, inv.DisplayName + " зовёт в гости", "ещё " + (secs / 60) + ":" + (secs % 60).ToString("00"), UiKit.Muted, false, true);

            bool busy = busyIds.Contains(inv.Id);
            // The id is copied into a local so the button lambdas keep this row's id.
            string id = inv.Id;
            var decline = RowButton(row, "Отказать", false, 12f, 150f, () =>
            {
                busyIds.Add(id);
                // Declining only clears the busy mark and shows no message.
                service.DeclineInvite(id, (ok, msg) => busyIds.Remove(id));
            });
            var accept = RowButton(row, "Принять", true, 172f, 160f, () =>
            {
                busyIds.Add(id);
                SetStatus("Идём в гости…");
                service.AcceptInvite(id, (ok, msg) =>
                {
                    busyIds.Remove(id);
                    if (ok)
                    {
                        // A successful accept closes the panel; a failure leaves it open and shows
                        // the reason.
                        Close();
                    }
                    else
                    {
                        SetStatus(msg);
                    }
                });
            });
            // The busy state is read when the row is built; after a tap, the next signature check
            // redraws the row with its buttons disabled.
            decline.interactable = accept.interactable = !busy;
        }

        // --- Incoming friend request ---------------------------------------------------------

        void IncomingRow(FriendRequestDto req)
        {
            var row = Row("Request_" + req.Id, 80, UiKit.CardLight);
            Labels(row, req.DisplayName, FriendCode.Format(req.FriendCode) + " · хочет дружить", UiKit.Muted, false, true);

            string id = req.Id;
            var decline = RowButton(row, "Отклонить", false, 12f, 160f, () =>
            {
                busyIds.Add(id);
                // The message is shown only when the service gives one.
                service.DeclineRequest(id, (ok, msg) => { busyIds.Remove(id); if (msg != null) SetStatus(msg); });
            });
            var accept = RowButton(row, "Принять", true, 182f, 160f, () =>
            {
                busyIds.Add(id);
                service.AcceptRequest(id, (ok, msg) => { busyIds.Remove(id); SetStatus(msg); });
            });
            decline.interactable = accept.interactable = !busyIds.Contains(id);
        }

        // --- Friend ---------------------------------------------------------------------------

        void FriendRow(FriendDto f)
        {
            var row = Row("Friend_" + f.UserId, 80, UiKit.CardLight);

            string where = FriendsText.Where(f, service.MyUserId);

            var sub = f.Online
                ? new Color(0.72f, 0.95f, 0.7f, 0.9f)
                : UiKit.Muted;
            Labels(row, f.DisplayName, where, sub, true, f.Online);

            string uid = f.UserId;
            // A first tap stores now + 3 s; tapped at 10.0 the window runs to 13.0, so a second
            // tap at 12.5 removes the friend and one at 13.2 starts a new window.
            bool confirming = confirmRemove.ContainsKey(uid) && Time.unscaledTime < confirmRemove[uid];
            var remove = RowButton(row, confirming ? "Точно?" : "Удалить", false, 12f, 140f, () =>
            {
                if (confirmRemove.TryGetValue(uid, out float until) && Time.unscaledTime < until)
                {
                    confirmRemove.Remove(uid);
                    busyIds.Add(uid);
                    service.RemoveFriend(uid, (ok, msg) => { busyIds.Remove(uid); SetStatus(msg); });
                }
                else
                {
                    confirmRemove[uid] = Time.unscaledTime + 3f;
                    SetStatus("Нажми «Точно?», чтобы удалить " + f.DisplayName + " из друзей.");
                }
                // Nulling the signature forces a redraw on the next poll, so the label switches at
                // once.
                signature = null;
            });

            remove.interactable = !busyIds.Contains(uid);

            if (service.CanInvite)
            {
                // True only when the friend is online and in the home this client is in.
                bool inThisHome = f.Online && !string.IsNullOrEmpty(f.HomeId) && f.HomeId == service.CurrentHomeId;
                bool cooling = service.InviteCoolingDown(uid);

                // Label priority: already here, then the invite cooldown, then the plain invite
                // label.
                var invite = RowButton(row, inThisHome ? "Уже у тебя" : cooling ? "Позвали" : "Позвать в гости", true, 164f, 230f, () =>
                {
                    service.InviteFriend(uid, (ok, msg) =>
                    {
                        SetStatus(msg);
                        if (ok && toast != null)
                        {
                            toast.Show(msg, 3f);
                        }
                        signature = null;
                    });
                    // Cleared both on tap and in the callback, so the cooldown label shows as soon
                    // as the service reports it.
                    signature = null;
                });

                // Only online friends who are elsewhere and not cooling down can be invited.
                invite.interactable = f.Online && !inThisHome && !cooling;
            }
        }

        // --- Outgoing -------------------------------------------------------------------------

        void OutgoingRow(FriendRequestDto req)
        {
            var row = Row("Outgoing_" + req.Id, 72, new Color(1f, 1f, 1f, 0.06f));
            Labels(row, req.DisplayName, FriendCode.Format(req.FriendCode) + " · запрос отправлен", UiKit.Muted, false, false);

            string id = req.Id;
            var cancel = RowButton(row, "Отменить", false, 12f, 160f, () =>
            {
                busyIds.Add(id);
                // An outgoing request is cancelled through DeclineRequest; on success the local
                // text replaces the service message.
                service.DeclineRequest(id, (ok, msg) => { busyIds.Remove(id); SetStatus(ok ? "Запрос отменён." : msg); });
            });
            cancel.interactable = !busyIds.Contains(id);
        }

        /// <summary>
        /// Fills the field and goes through the same path as a manual add, so an empty code only
        /// shows the prompt.
        /// </summary>
        public void AutoAdd(string code)
        {
            addField.text = code;
            OnAdd();
        }
    }
}
