/*
 * Runs the client side of a two-seat card game played at networked tables. Each frame it finds the
 * table the local player belongs to and keeps one 3D view per relevant spawned table. It also aims
 * the seat camera, turns mouse and keyboard input into game commands, and refills a HUD model that
 * a separate HUD component draws. Static table events (private hand, command result, table reply,
 * match event) are subscribed in Build and removed in OnDestroy, and Update relies on the hud that
 * Build creates. Only one game command is in flight at a time: UiCommand records its id, and
 * either OnCommandResult or a 3-second timeout in Update clears it.
 */
using System;
using System.Collections.Generic;
using RalteVio.Net;
using RalteVio.Shared;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;

namespace RalteVio.Client
{
    public sealed partial class DurakTablePanel : MonoBehaviour
    {
        /// <summary>
        /// Pixel distance the pointer must travel with the button held on a playable card before
        /// the press counts as a drag instead of a click. For example, moving from (100,100) to
        /// (108,109) is about 12.04 px, which starts a drag.
        /// </summary>
        public const float DragThresholdPixels = 12f;
        /// <summary>
        /// Set in Build and cleared in OnDestroy only if this instance is still the one registered.
        /// </summary>
        public static DurakTablePanel Instance { get; private set; }
        /// <summary>
        /// True only while the current table is in the Playing phase and the local avatar is
        /// seated. It is reset to false whenever there is no table, and on destroy.
        /// </summary>
        public static bool BlockStandKeys { get; private set; }
        public DurakTable CurrentTable => current;
        /// <summary>
        /// Null when there is no current table or SyncViews has not yet created a view for it.
        /// </summary>
        public DurakTableView CurrentView => current != null && views.TryGetValue(current, out DurakTableView v) ? v : null;
        /// <summary>
        /// Requires the camera blend to be almost complete. UpdateInteraction accepts input at a
        /// looser 0.9.
        /// </summary>
        public bool TableViewActive => seatCamera != null && seatCamera.Amount > 0.98f;
        public DurakHudModel Hud => model;
        public string SelectedCard => selected;
        public bool CommandPending => pendingCommand != null;

        Toast toast;
        DurakHud hud;
        /// <summary>
        /// Reset by ClearModel at the start of every Update and then refilled before hud.Refresh
        /// reads it.
        /// </summary>
        readonly DurakHudModel model = new DurakHudModel();
        /// <summary>
        /// Holds one view per spawned table that is either current or out of the Lobby phase. Only
        /// SyncViews adds entries, and SyncViews and OnDestroy destroy them.
        /// </summary>
        readonly Dictionary<DurakTable, DurakTableView> views = new Dictionary<DurakTable, DurakTableView>();
        DurakSeatCamera seatCamera;
        DurakTable current;
        /// <summary>
        /// Recomputed every Update. It is set only when the player sits at an anchor whose table is
        /// not playing and still has a free seat.
        /// </summary>
        DurakTable joinCandidate;
        /// <summary>
        /// -1 means the local player holds no seat at the current table.
        /// </summary>
        int mySeat = -1;
        /// <summary>
        /// Match number for which a full sync was last requested. uint.MaxValue means none, so the
        /// first match seen always triggers one request.
        /// </summary>
        uint syncedMatch = uint.MaxValue;
        /// <summary>
        /// Note about the result being saved, shown under the match result. It is cleared when a
        /// match starts and when the current table changes.
        /// </summary>
        string recordedText = string.Empty;
        /// <summary>
        /// Match number whose end sound has already played, so each match plays it at most once.
        /// </summary>
        uint resultSoundMatch = uint.MaxValue;
        float lastRequest;
        /// <summary>
        /// True while the leave confirmation prompt should be shown. Update drops it outside play
        /// or on Escape.
        /// </summary>
        bool confirmLeave;
        /// <summary>
        /// Set when a leave request is sent. The next leave reply consumes it and asks the avatar
        /// to stand.
        /// </summary>
        bool standAfterLeave;
        ulong nameClient = ulong.MaxValue;
        string nameText = "Соперник";
        FixedString64Bytes nameFixed;
        /// <summary>
        /// Id of the command awaiting a result, or null. While it is set, new commands are refused
        /// and MyMove is false.
        /// </summary>
        string pendingCommand;
        string pendingCard;
        /// <summary>
        /// Unscaled time the pending command was sent, used for the 3-second timeout in Update.
        /// </summary>
        float pendingSince;
        string hovered;
        string selected;
        /// <summary>
        /// Card under the pointer when the left button went down. It becomes a click on release, or
        /// a drag once the pointer moves past DragThresholdPixels.
        /// </summary>
        string pressCard;
        Vector2 pressPos;
        bool dragging;
        /// <summary>
        /// Guards the cached trump, info and turn texts. BuildHud rebuilds them only when the
        /// public state, the seat or the opponent name differs from the cached key.
        /// </summary>
        bool hudCacheValid;
        DurakPublicState hudState;
        int hudSeat = int.MinValue;
        string hudOpp;
        string hudTrumpText = string.Empty;
        string hudInfoText = string.Empty;
        int hudPairs;
        string hudTurnLine = string.Empty;

        /// <summary>
        /// Must run once before Update. It creates the HUD, routes its buttons to the Ui methods,
        /// and subscribes to static table events that OnDestroy unsubscribes.
        /// </summary>
        public void Build(Transform canvas, Toast toastView)
        {
            Instance = this;
            toast = toastView;
            hud = gameObject.AddComponent<DurakHud>();
            hud.Build(canvas);
            hud.OnJoin = UiJoin;
            // Toggles readiness. With no table or seat it sends true; otherwise it sends the
            // inverse of the seat's ready flag, so a ready seat sends false.
            hud.OnReady = () => UiReady(current == null || mySeat < 0 || !current.State.Value.SeatReady(mySeat));
            hud.OnTake = UiTake;
            hud.OnBito = UiDone;
            // Both buttons send the same done command. BuildHud shows Bito or Enough depending on
            // whether the defender is taking.
            hud.OnEnough = UiDone;
            // Goes through the unconfirmed path, which during play only opens the confirmation
            // prompt.
            hud.OnStand = () => UiLeave(false);
            hud.OnRematch = UiRematch;
            hud.OnConfirmStay = () => confirmLeave = false;
            hud.OnConfirmLeave = () => UiLeave(true);
            // These events are static, so they are removed in OnDestroy; otherwise the destroyed
            // panel would keep receiving them.
            DurakTable.LocalHandReceived += OnHand;
            DurakTable.LocalCommandResult += OnCommandResult;
            DurakTable.LocalTableReply += OnTableReply;
            DurakTable.MatchEventReceived += OnMatchEvent;
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            BlockStandKeys = false;
            DurakTable.LocalHandReceived -= OnHand;
            DurakTable.LocalCommandResult -= OnCommandResult;
            DurakTable.LocalTableReply -= OnTableReply;
            DurakTable.MatchEventReceived -= OnMatchEvent;
            // The views belong to this panel, so their game objects are destroyed along with it.
            foreach (var pair in views) if (pair.Value != null) Destroy(pair.Value.gameObject);
            views.Clear();
        }

        void OnHand(DurakTable table, DurakPrivateHand hand)
        {
            if (table != current) return;
            // Drops the selection when the new hand no longer contains the selected card, for
            // example after it was played or taken.
            if (hand != null && selected != null && !hand.Cards.Contains(selected)) selected = null;
        }

        void OnCommandResult(DurakTable table, string commandId, string status, string reason)
        {
            // Results with any other id are ignored, including late replies for a command the
            // timeout in Update already dropped.
            if (commandId != pendingCommand) return;
            string card = pendingCard;
            // Pending state is cleared before the status check, so an accepted command also frees
            // the slot for the next one.
            pendingCommand = null;
            pendingCard = null;
            if (status != "rejected") return;
            var view = CurrentView;
            // On rejection, the optimistic placement made by SetPending is undone, the reason is
            // shown, and a full resync is requested.
            if (view != null && card != null) view.ClearPending(card);
            Message(DenyReasons.ToRussian(reason));
            if (current != null) current.RequestSyncRpc();
        }

        void OnTableReply(DurakTable table, string action, bool ok, string reason)
        {
            // Any failed table action shows its reason. A leave reply, whether ok or not, then
            // continues to standing the avatar only if UiLeave set standAfterLeave.
            if (!ok) Message(DenyReasons.ToRussian(reason));
            if (action != "leave" || !standAfterLeave) return;
            standAfterLeave = false;
            PlayerAvatar avatar = PlayerAvatar.Local;
            if (avatar != null && avatar.IsSeated) avatar.RequestStandRpc();
        }

        void OnMatchEvent(DurakTable table, DurakMatchEvent e)
        {
            // Every table's view receives the event, including tables the player only watches. The
            // messages below apply only to the current table.
            if (table != null && views.TryGetValue(table, out DurakTableView view) && view != null)
                view.OnMatchEvent(e);
            if (table != current) return;
            if (e.Type == "match_started")
            {
                recordedText = string.Empty;
            }
            // For result_recorded the event fields are reused: Seat 1 marks success, and Card
            // carries either the dev marker or the failure text.
            if (e.Type == "result_recorded")
                recordedText = e.Seat == 1
                    ? (e.Card == "dev" ? "Итог записан в журнал (dev)." : "Итог сохранён.")
                    : "Итог не сохранился: " + e.Card;
            // For turn_timeout, Seat is the player who ran out of time and Target names the
            // automatic move made for them.
            if (e.Type == "turn_timeout")
            {
                if (e.Seat == mySeat)
                {
                    string did = e.Target == "take" ? "вы взяли карты"
                        : e.Target == "done" ? "заход закрыт («Бито» / «Хватит»)" : "заход младшей картой";
                    Message("Время вышло — ход сделан за вас: " + did);
                }
                else Message("Соперник не успел — ход сделан автоматически");
            }
            if (e.Type == "seat_away" && e.Seat != mySeat) Message("Соперник отключился — ждём его до 2 минут");
            if (e.Type == "seat_back" && e.Seat != mySeat) Message("Соперник вернулся");
        }

        void Message(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            // Shows text in the HUD toast while the seat camera is active, and otherwise in the
            // general toast. Empty text is dropped.
            if (seatCamera != null && seatCamera.Active && hud != null) { hud.Toast(text); return; }
            if (toast != null) toast.Show(text);
        }

        /// <summary>
        /// The per-frame order matters. ClearModel runs first so every early return still refreshes
        /// a reset model, and SetCurrent runs before SyncViews so views know the current table.
        /// </summary>
        void Update()
        {
            PlayerAvatar local = PlayerAvatar.Local;
            Unity.Netcode.NetworkManager manager = Unity.Netcode.NetworkManager.Singleton;
            EnsureCamera();
            ClearModel();
            // When offline or not spawned, passing ulong.MaxValue to SyncViews makes every view
            // unwanted, so all of them are destroyed.
            if (local == null || !local.IsSpawned || manager == null || !manager.IsConnectedClient)
            {
                SetCurrent(null);
                SyncViews(ulong.MaxValue);
                BlockStandKeys = false;
                if (seatCamera != null) seatCamera.SetTarget(null, false, default, null);
                hud.Refresh(model);
                return;
            }
            var myId = manager.LocalClientId;
            SetCurrent(DurakTable.ForParticipant(myId));
            SyncViews(myId);
            // A command with no result after 3 seconds is dropped. For example, one sent at t=10.0
            // is cleared on the first frame after t=13.0.
            if (pendingCommand != null && Time.unscaledTime - pendingSince > 3f)
            {
                var stale = CurrentView;
                if (stale != null && pendingCard != null) stale.ClearPending(pendingCard);
                pendingCommand = null;
                pendingCard = null;
            }
            joinCandidate = null;
            if (current == null && local.IsSeated)
            {
                var byAnchor = DurakTable.ForSeat(SeatAnchor.Find(local.SeatId.Value));
                if (byAnchor != null)
                {
                    var s = byAnchor.State.Value;
                    // A table counts as joinable when it is not playing and at least one of its
                    // two seats is free.
                    if (s.PhaseValue != DurakTablePhase.Playing && (!s.Seat0Taken || !s.Seat1Taken)) joinCandidate = byAnchor;
                }
            }
            model.Join = joinCandidate != null;
            if (current == null)
            {
                BlockStandKeys = false;
                if (seatCamera != null) seatCamera.SetTarget(null, false, default, null);
                hud.Refresh(model);
                return;
            }
            var s2 = current.State.Value;
            mySeat = s2.SeatOf(myId);
            var hand = current.LastHand;
            // When the private hand is missing or belongs to an older match, a sync is requested
            // once per match number. syncedMatch stops the request from repeating every frame.
            if (hand == null || hand.MatchNumber != s2.MatchNumber)
            {
                if (syncedMatch != s2.MatchNumber)
                {
                    syncedMatch = s2.MatchNumber;
                    current.RequestSyncRpc();
                }
            }
            bool playing = s2.PhaseValue == DurakTablePhase.Playing;
            BlockStandKeys = playing && local.IsSeated;
            if (!playing) confirmLeave = false;
            // Escape closes the leave prompt and is consumed so other UI does not react to the
            // same press.
            if (confirmLeave && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                confirmLeave = false;
                UiFactory.ConsumeEscape();
            }
            // In the Lobby this follows the seat's ready flag. In any other phase a seated player
            // counts as ready, and the value steers the seat camera.
            bool myReady = mySeat >= 0 && local.IsSeated && (s2.SeatReady(mySeat) || s2.PhaseValue != DurakTablePhase.Lobby);
            var view = CurrentView;
            // With two seats the opponent is 1 - mySeat, so seat 0 gives 1 and seat 1 gives 0.
            int other = mySeat >= 0 ? 1 - mySeat : -1;
            var opponent = other >= 0 && s2.SeatTaken(other) ? AvatarOf(s2.SeatClient(other)) : null;
            if (seatCamera != null && view != null) seatCamera.SetTarget(current, myReady, view.Geometry, opponent);
            if (view != null) view.FanSource = seatCamera;
            // The hand is used only if it matches the match, the seat and a revision at least as
            // new as the public state. Otherwise interaction and HUD treat it as absent.
            DurakPrivateHand fresh = hand != null && hand.MatchNumber == s2.MatchNumber && hand.Seat == mySeat && hand.Revision >= s2.Revision
                ? hand : null;
            UpdateInteraction(view, s2, fresh);
            BuildHud(s2, fresh, other);
            ResultSound(s2);
            hud.Refresh(model);
        }

        /// <summary>
        /// Attaches to the main camera lazily, reusing an existing component. It retries every
        /// frame until a main camera exists.
        /// </summary>
        void EnsureCamera()
        {
            if (seatCamera != null) return;
            Camera camera = Camera.main;
            if (camera == null) return;
            seatCamera = camera.GetComponent<DurakSeatCamera>();
            if (seatCamera == null) seatCamera = camera.gameObject.AddComponent<DurakSeatCamera>();
        }

        /// <summary>
        /// Changing tables resets all selection, drag, pending and result state so nothing carries
        /// over. Setting the same table does nothing.
        /// </summary>
        void SetCurrent(DurakTable table)
        {
            if (table == current) return;
            current = table;
            selected = null;
            hovered = null;
            pressCard = null;
            dragging = false;
            pendingCommand = null;
            pendingCard = null;
            syncedMatch = uint.MaxValue;
            recordedText = string.Empty;
            confirmLeave = false;
            mySeat = -1;
        }

        /// <summary>
        /// Works in two passes: first it creates views for tables that need one, then it updates
        /// seats and destroys unwanted views. Removals are collected in a list because the
        /// dictionary cannot change while being enumerated.
        /// </summary>
        void SyncViews(ulong myId)
        {
            IReadOnlyList<DurakTable> tables = DurakTable.All;
            for (int i = 0; i < tables.Count; i++)
            {
                DurakTable table = tables[i];
                // Lobby tables other than the current one get no view. ulong.MaxValue means the
                // player is not connected.
                bool need = table != null && table.IsSpawned && myId != ulong.MaxValue &&
                    (table == current || table.State.Value.PhaseValue != DurakTablePhase.Lobby);
                bool have = table != null && views.TryGetValue(table, out DurakTableView existing) && existing != null;
                if (need && !have) views[table] = DurakTableView.Create(table);
            }
            List<DurakTable> remove = null;
            foreach (var pair in views)
            {
                DurakTable table = pair.Key;
                bool want = myId != ulong.MaxValue && table != null && table.IsSpawned && pair.Value != null &&
                    (table == current || table.State.Value.PhaseValue != DurakTablePhase.Lobby);
                // Only the current table's view learns the local seat; every other view gets -1.
                if (want) pair.Value.MySeat = table == current ? table.State.Value.SeatOf(myId) : -1;
                else (remove ??= new List<DurakTable>()).Add(table);
            }
            if (remove != null)
            {
                for (int i = 0; i < remove.Count; i++)
                {
                    if (views.TryGetValue(remove[i], out DurakTableView view) && view != null) Destroy(view.gameObject);
                    views.Remove(remove[i]);
                }
            }
            DurakAvatarPose.Prune();
        }

        /// <summary>
        /// Linear search over spawned avatars. It returns null when none is owned by the given
        /// client.
        /// </summary>
        static PlayerAvatar AvatarOf(ulong clientId)
        {
            IReadOnlyList<PlayerAvatar> avatars = PlayerAvatar.All;
            for (int i = 0; i < avatars.Count; i++)
                if (avatars[i] != null && avatars[i].IsSpawned && avatars[i].OwnerClientId == clientId) return avatars[i];
            return null;
        }

        /// <summary>
        /// Rebuilds the playable cards and defence targets from the allowed list each frame, then
        /// handles input. Right click or Escape cancels; a left press on a playable card arms a
        /// press; moving past the threshold drags; releasing either drops the card or plays it as a
        /// click.
        /// </summary>
        void UpdateInteraction(DurakTableView view, DurakPublicState s, DurakPrivateHand hand)
        {
            if (view == null) return;
            view.Playable.Clear();
            view.Targets.Clear();
            bool my = hand != null && hand.HasMove && s.PhaseValue == DurakTablePhase.Playing;
            // The move flag stays false while a command is pending, so the view does not invite
            // another play.
            view.MyMove = my && pendingCommand == null;
            if (hand != null)
                for (int i = 0; i < hand.Allowed.Count; i++)
                    for (int j = 0; j < hand.Allowed[i].Cards.Count; j++)
                        view.Playable.Add(hand.Allowed[i].Cards[j]);
            // The selection is dropped once the card leaves the hand or is no longer playable.
            if (selected != null && (hand == null || !hand.Cards.Contains(selected) || !view.Playable.Contains(selected))) selected = null;
            // Targets follow the dragged card during a drag, and otherwise the selected card.
            string activeCard = dragging ? pressCard : selected;
            if (activeCard != null) AddTargets(hand, activeCard, view.Targets);
            var camera = seatCamera != null ? seatCamera.GetComponent<Camera>() : null;
            // Input is ignored unless the camera is mostly blended in, no confirm or modal is
            // open, and a mouse exists. Being blocked cancels any drag without committing it.
            bool blocked = camera == null || seatCamera.Amount <= 0.9f || hud.ConfirmOpen || UiFactory.ModalOpen || Mouse.current == null;
            if (blocked)
            {
                hovered = null;
                if (dragging) EndDrag(view, null, false);
                pressCard = null;
                view.Hovered = null;
                view.Selected = selected;
                view.Dragged = null;
                return;
            }
            var mouse = Mouse.current;
            var keyboard = Keyboard.current;
            Vector2 position = mouse.position.ReadValue();
            Ray ray = camera.ScreenPointToRay(position);
            bool overUi = UnityEngine.EventSystems.EventSystem.current != null &&
                UnityEngine.EventSystems.EventSystem.current.IsPointerOverGameObject();
            // Nothing is hovered while the pointer is over UI or a card is being dragged.
            hovered = overUi || dragging ? null : view.PickMyCard(ray);
            bool actionable = my && pendingCommand == null;
            // Escape is handled here only when there is something to cancel; otherwise it is left
            // for other handlers.
            bool escape = keyboard != null && keyboard.escapeKey.wasPressedThisFrame && (selected != null || dragging);
            if (mouse.rightButton.wasPressedThisFrame || escape)
            {
                if (escape) UiFactory.ConsumeEscape();
                selected = null;
                if (dragging) EndDrag(view, null, false);
                pressCard = null;
            }
            if (mouse.leftButton.wasPressedThisFrame && !overUi && actionable)
            {
                if (hovered != null && view.Playable.Contains(hovered))
                {
                    pressCard = hovered;
                    pressPos = position;
                    dragging = false;
                }
                else if (selected != null)
                {
                    // With a card selected, clicking a highlighted attack card on the table
                    // defends it. A click on empty space clears the selection.
                    string defended = view.PickTableAttack(ray);
                    if (defended != null && view.Targets.Contains(defended))
                    {
                        UiDefend(selected, defended);
                    }
                    else if (hovered == null)
                    {
                        selected = null;
                    }
                }
            }
            if (pressCard != null && mouse.leftButton.isPressed && !dragging)
            {
                // A drag starts only after the threshold is exceeded. It replaces any selection
                // and recomputes targets for the pressed card.
                if ((position - pressPos).magnitude > DragThresholdPixels)
                {
                    dragging = true;
                    selected = null;
                    view.Targets.Clear();
                    AddTargets(hand, pressCard, view.Targets);
                }
            }
            if (dragging && pressCard != null)
            {
                Vector3 point;
                Quaternion rotation;
                // Over the table the card sits slightly above the surface, lying flat. Off the
                // table it floats 0.34 along the ray, facing the camera.
                if (DurakTableLayout.RayOnTable(view.Geometry, ray, 0.05f, out point))
                {
                    point += Vector3.up * 0.035f;
                    rotation = DurakTableLayout.Flat(view.Geometry, true, 0f);
                }
                else
                {
                    point = ray.origin + ray.direction * 0.34f;
                    rotation = Quaternion.LookRotation(-camera.transform.forward, camera.transform.up);
                }
                view.Dragged = pressCard;
                view.DragPosition = point;
                view.DragRotation = rotation;
            }
            if (mouse.leftButton.wasReleasedThisFrame && pressCard != null)
            {
                // Releasing a drag tries to drop the card. Releasing without a drag plays the card
                // as a click, but only if a move is still allowed.
                if (dragging) EndDrag(view, ray, true);
                else if (actionable) UiPlayCard(pressCard);
                pressCard = null;
            }
            // A press is discarded once the player loses the move, unless a drag is already in
            // progress.
            if (!actionable && !dragging) pressCard = null;
            if (!dragging) view.Dragged = null;
            view.Hovered = hovered;
            view.Selected = selected;
        }

        /// <summary>
        /// Always ends the drag, but sends a command only when commit is true, a ray exists and it
        /// hits the table. Attack or throw_in is sent directly. Otherwise the defended card is
        /// chosen in order: the card under the ray, the nearest target within 0.12, then the only
        /// target when exactly one exists.
        /// </summary>
        void EndDrag(DurakTableView view, Ray? ray, bool commit)
        {
            string card = pressCard;
            dragging = false;
            view.Dragged = null;
            if (!commit || card == null || ray == null || current == null) return;
            DurakPrivateHand hand = current.LastHand;
            Vector3 point;
            if (!DurakTableLayout.RayOnTable(view.Geometry, ray.Value, 0.05f, out point)) return;
            DurakAllowedEntry cardAction = FindCardAction(hand, card, "attack", "throw_in");
            if (cardAction != null) { UiCommand(cardAction.Type, card, null); return; }
            var targets = new HashSet<string>();
            AddTargets(hand, card, targets);
            if (targets.Count == 0) return;
            string defended = view.PickTableAttack(ray.Value);
            if (defended == null || !targets.Contains(defended)) defended = view.NearestTarget(point, 0.12f);
            if (defended == null && targets.Count == 1)
                foreach (string first in targets) defended = first;
            if (defended != null && targets.Contains(defended)) { UiDefend(card, defended); return; }
            Message("Положите карту на ту, которую бьёте");
        }

        /// <summary>
        /// Adds the attack cards this card may beat, taken from defend entries that list it and
        /// name a target.
        /// </summary>
        static void AddTargets(DurakPrivateHand hand, string card, HashSet<string> into)
        {
            if (hand == null || card == null) return;
            for (int i = 0; i < hand.Allowed.Count; i++)
            {
                DurakAllowedEntry entry = hand.Allowed[i];
                if (entry.Type == "defend" && entry.Cards.Contains(card) && !string.IsNullOrEmpty(entry.Target)) into.Add(entry.Target);
            }
        }

        /// <summary>
        /// Returns the first allowed entry of either type that lists the card, or null.
        /// </summary>
        static DurakAllowedEntry FindCardAction(DurakPrivateHand hand, string card, string typeA, string typeB)
        {
            if (hand == null) return null;
            for (int i = 0; i < hand.Allowed.Count; i++)
            {
                DurakAllowedEntry entry = hand.Allowed[i];
                if ((entry.Type == typeA || entry.Type == typeB) && entry.Cards.Contains(card)) return entry;
            }
            return null;
        }

        /// <summary>
        /// Only flags, the timer and the hint are reset here. Title and text fields keep their last
        /// values until BuildHud overwrites them.
        /// </summary>
        void ClearModel()
        {
            model.Join = model.Lobby = model.Playing = model.Result = model.Stand = false;
            model.Take = model.Bito = model.Enough = false;
            model.MyTurn = false;
            model.TurnRemaining = -1f;
            model.Hint = string.Empty;
            model.ConfirmLeave = false;
            model.RematchEnabled = model.RematchWaiting = false;
        }

        /// <summary>
        /// Fills the model by phase. Lobby and Ended return early with their own fields, while
        /// Playing fills turn, buttons and hint.
        /// </summary>
        void BuildHud(DurakPublicState s, DurakPrivateHand hand, int other)
        {
            bool opponentHere = other >= 0 && s.SeatTaken(other);
            string oppName = opponentHere ? NameOf(s.SeatClient(other)) : "Соперник";
            model.Stand = mySeat >= 0;
            model.ConfirmLeave = confirmLeave;
            if (s.PhaseValue == DurakTablePhase.Lobby)
            {
                model.Lobby = mySeat >= 0;
                model.LobbyTitle = "Подкидной дурак";
                model.LobbyReady = mySeat >= 0 && s.SeatReady(mySeat);
                if (!opponentHere) model.LobbyStatus = "Ждём второго игрока за столом";
                else if (!model.LobbyReady) model.LobbyStatus = oppName + (s.SeatReady(other) ? " готов(а) — нажмите «Готов»" : " за столом — нажмите «Готов»");
                else model.LobbyStatus = "Ждём, пока " + oppName + " нажмёт «Готов»";
                return;
            }
            if (s.PhaseValue == DurakTablePhase.Ended) { BuildResult(s, other, opponentHere, oppName); return; }
            model.Playing = true;
            model.MyTurn = s.TurnSeat >= 0 && s.TurnSeat == mySeat;
            model.TurnRemaining = current.TurnRemaining;
            // The cached texts depend on state, seat and opponent name, so a change in any one of
            // them rebuilds all the texts.
            if (!hudCacheValid || !s.Equals(hudState) || hudSeat != mySeat || hudOpp != oppName)
            {
                hudCacheValid = true;
                hudState = s; hudSeat = mySeat; hudOpp = oppName;
                string trump = s.TrumpSuit.ToString();
                hudTrumpText = "Козырь: " + DurakCardText.SuitSymbol(trump) + " " + DurakCardText.SuitName(trump);
                var pairs = DurakWire.ParsePairs(s.Table.ToString());
                int unbeaten = 0;
                // Pairs not yet beaten feed TurnLine. For example, three pairs with two beaten
                // give unbeaten = 1.
                for (int i = 0; i < pairs.Count; i++) if (!pairs[i].IsBeaten) unbeaten++;
                hudPairs = pairs.Count;
                string trumpCard = s.TrumpCard.Length > 0 ? "внизу " + DurakCardText.Label(s.TrumpCard.ToString()) : "козырь взят";
                hudInfoText = "Колода: " + s.StockCount + " (" + trumpCard + ")\n" +
                    "Отбой: " + s.DiscardCount + "\n" +
                    "Лимит захода: " + pairs.Count + " из " + s.BoutLimit + "\n" +
                    oppName + ": " + (other >= 0 ? s.HandCount(other) : 0) + " карт";
                hudTurnLine = TurnLine(s, pairs.Count, unbeaten, oppName);
            }
            model.TrumpText = hudTrumpText;
            model.InfoText = hudInfoText;
            // An away opponent overrides the turn text, and a missing hand shows dealing in
            // progress.
            if (other >= 0 && s.SeatAway(other)) model.TurnText = "Соперник отключился — ждём до 2 минут";
            else if (hand == null) model.TurnText = "Раздаём карты…";
            else model.TurnText = hudTurnLine;
            bool canReply = hand != null && pendingCommand == null;
            model.Take = canReply && hand.Has("take");
            bool canDone = canReply && hand.Has("done");
            // done shows as Bito when the defender is not taking and as Enough when they are; both
            // are hidden while a command is pending.
            model.Bito = canDone && !s.Taking;
            model.Enough = canDone && s.Taking;
            if (hand != null && hand.HasMove)
            {
                bool attacker = s.Attacker == mySeat;
                if (selected != null)
                    model.Hint = "Выберите подсвеченную карту на столе (ПКМ — отмена)";
                else if (attacker && hudPairs == 0)
                    model.Hint = "Кликните карту или перетащите её на стол";
                else if (attacker)
                    model.Hint = "Подкинуть можно карту того же достоинства, что на столе";
                else
                    model.Hint = "Побейте карту старшей той же масти или козырем — или «Беру»";
            }
        }

        /// <summary>
        /// Picks the line from whose turn it is and whether the local seat attacks. For example, on
        /// my turn as attacker with two pairs, none unbeaten and no taking, it returns the
        /// all-beaten line.
        /// </summary>
        string TurnLine(DurakPublicState s, int tableCount, int unbeaten, string oppName)
        {
            bool attacker = s.Attacker == mySeat;
            if (s.TurnSeat != mySeat)
            {
                if (attacker && s.Taking) return oppName + " берёт…";
                if (attacker) return oppName + " отбивается…";
                if (tableCount == 0) return "Ходит " + oppName;
                return s.Taking ? "Вы берёте — " + oppName + " может подкинуть" : oppName + " думает: подкинуть или «Бито»";
            }
            if (attacker)
            {
                if (tableCount == 0) return "Ваш ход: заходите любой картой";
                if (s.Taking) return "Соперник берёт: подкиньте или «Хватит»";
                if (unbeaten == 0) return "Всё побито: подкиньте или «Бито»";
                return "Можно подкинуть";
            }
            return "Отбивайтесь или «Беру»";
        }

        /// <summary>
        /// Shows nothing unless the local player is seated. A player who lost by leaving gets a
        /// different text than one left holding cards.
        /// </summary>
        void BuildResult(DurakPublicState s, int other, bool opponentHere, string oppName)
        {
            if (mySeat < 0) return;
            model.Result = true;
            string text = s.FinishValue == DurakTableFinish.Left ? "Соперник встал из-за стола."
                : s.FinishValue == DurakTableFinish.Disconnected ? "Соперник не вернулся." : string.Empty;
            DurakTableResult result = s.ResultValue;
            if (result == DurakTableResult.Seat0Won || result == DurakTableResult.Seat1Won)
            {
                // Maps the result to the winning seat. Seat1Won with mySeat 1 gives won = true.
                bool won = (result == DurakTableResult.Seat0Won ? 0 : 1) == mySeat;
                model.ResultTitle = won ? "Победа!" : "Вы — дурак";
                model.ResultColor = won ? new Color(1f, 0.86f, 0.50f, 1f) : new Color(1f, 0.72f, 0.66f, 1f);
                if (!won) text = s.FinishValue == DurakTableFinish.Left ? "Вы встали из-за стола во время партии." : "Карты остались только у вас.";
                else if (text.Length == 0) text = "Вы первыми избавились от карт.";
            }
            else if (result == DurakTableResult.Draw)
            {
                model.ResultTitle = "Ничья";
                model.ResultColor = UiKit.Cream;
                text = "Карты кончились у обоих одновременно.";
            }
            else
            {
                model.ResultTitle = "Партия прервана";
                model.ResultColor = UiKit.Cream;
            }
            // Waiting for a rematch simply means the local seat is flagged ready after the match
            // ended.
            model.RematchWaiting = s.SeatReady(mySeat);
            string extra;
            if (!opponentHere) extra = "Соперник ушёл из-за стола.";
            else if (s.SeatReady(other) && !model.RematchWaiting) extra = oppName + " хочет ещё партию!";
            else if (model.RematchWaiting) extra = "Ждём ответа: " + oppName + "…";
            else extra = string.Empty;
            // Stays enabled while the opponent is present, or while already waiting so the request
            // can be withdrawn.
            model.RematchEnabled = opponentHere || model.RematchWaiting;
            model.ResultText = text + (recordedText.Length > 0 ? "\n" + recordedText : string.Empty)
                + (extra.Length > 0 ? "\n" + extra : string.Empty);
        }

        /// <summary>
        /// Plays once per match. A draw uses the win sound, and any other result plays nothing.
        /// </summary>
        void ResultSound(DurakPublicState s)
        {
            if (s.PhaseValue != DurakTablePhase.Ended || mySeat < 0 || resultSoundMatch == s.MatchNumber) return;
            resultSoundMatch = s.MatchNumber;
            bool win = (s.ResultValue == DurakTableResult.Seat0Won && mySeat == 0) ||
                (s.ResultValue == DurakTableResult.Seat1Won && mySeat == 1);
            bool lose = (s.ResultValue == DurakTableResult.Seat0Won && mySeat == 1) ||
                (s.ResultValue == DurakTableResult.Seat1Won && mySeat == 0);
            if (win || s.ResultValue == DurakTableResult.Draw)
            {
                CozySound.PlayUi("durak_win", 1f);
                return;
            }
            if (lose)
            {
                CozySound.PlayUi("durak_lose", 1f);
            }
        }

        /// <summary>
        /// Allows at most one request per 0.15 s of unscaled time, and a refused call does not move
        /// the timestamp. For example, a request at 5.00 makes one at 5.10 fail and one at 5.16
        /// succeed.
        /// </summary>
        bool CanRequest()
        {
            if (Time.unscaledTime - lastRequest < 0.15f) return false;
            lastRequest = Time.unscaledTime;
            return true;
        }

        /// <summary>
        /// Falls back to the table at the player's seat anchor when no candidate was found this
        /// frame.
        /// </summary>
        public void UiJoin()
        {
            DurakTable table = joinCandidate;
            if (table == null)
            {
                PlayerAvatar local = PlayerAvatar.Local;
                if (local != null && local.IsSeated) table = DurakTable.ForSeat(SeatAnchor.Find(local.SeatId.Value));
            }
            if (table != null && CanRequest()) table.RequestJoinTableRpc(-1);
        }

        public void UiReady(bool ready)
        {
            if (current == null || !CanRequest()) return;
            current.RequestReadyRpc(ready);
        }

        /// <summary>
        /// Outside of play this toggles readiness, which doubles as asking for and withdrawing a
        /// rematch.
        /// </summary>
        public void UiRematch()
        {
            if (current == null || mySeat < 0) return;
            var s = current.State.Value;
            if (s.PhaseValue == DurakTablePhase.Playing) return;
            UiReady(!s.SeatReady(mySeat));
        }

        /// <summary>
        /// During play an unconfirmed leave only opens the prompt. Otherwise it is throttled, then
        /// sends the leave request and marks the avatar to stand when the reply comes.
        /// </summary>
        public void UiLeave(bool confirmed)
        {
            if (current == null) return;
            if (current.State.Value.PhaseValue == DurakTablePhase.Playing && !confirmed)
            {
                confirmLeave = true;
                return;
            }
            confirmLeave = false;
            if (!CanRequest()) return;
            standAfterLeave = true;
            current.RequestLeaveTableRpc();
        }

        public void UiTake() => UiCommand("take", null, null);
        public void UiDone() => UiCommand("done", null, null);
        /// <summary>
        /// Returns the command id, or null when nothing is sent. Attack or throw_in is sent at
        /// once, and a card with one defence target defends it directly.
        /// </summary>
        public string UiPlayCard(string card)
        {
            DurakPrivateHand hand = current != null ? current.LastHand : null;
            if (hand == null || card == null) return null;
            DurakAllowedEntry cardAction = FindCardAction(hand, card, "attack", "throw_in");
            if (cardAction != null) { selected = null; return UiCommand(cardAction.Type, card, null); }
            var targets = new HashSet<string>();
            AddTargets(hand, card, targets);
            if (targets.Count == 1)
            {
                string only = null;
                foreach (string first in targets) { only = first; break; }
                return UiDefend(card, only);
            }
            // With several targets the card is selected, and clicking it again deselects it. A
            // card with no targets leaves nothing selected.
            selected = targets.Count > 1 ? (selected == card ? null : card) : null;
            return null;
        }
        public string UiDefend(string card, string target) { selected = null; return UiCommand("defend", card, target); }

        /// <summary>
        /// Refused when there is no table, a command is pending, the throttle denies it, or there
        /// is no hand. It shows the card as pending in the view before sending, along with the
        /// revision of the hand the move was chosen from.
        /// </summary>
        public string UiCommand(string type, string card, string target)
        {
            if (current == null || pendingCommand != null || !CanRequest()) return null;
            DurakPrivateHand hand = current.LastHand;
            if (hand == null) return null;
            // The id is a 32-hex-digit GUID without hyphens, matched against the id returned in
            // OnCommandResult.
            pendingCommand = Guid.NewGuid().ToString("N");
            pendingCard = string.IsNullOrEmpty(card) ? null : card;
            pendingSince = Time.unscaledTime;
            var view = CurrentView;
            if (view != null && pendingCard != null) view.SetPending(pendingCard, type, target);
            current.GameCommandRpc(pendingCommand, hand.Revision, type, card ?? string.Empty, target ?? string.Empty);
            return pendingCommand;
        }
    }
}
