using System.Collections.Generic;
using RalteVio.Client.Cards;
using RalteVio.Net;
using RalteVio.Shared;
using UnityEngine;

namespace RalteVio.Client
{
    /// <summary>
    /// Стол дурака в 3D: карты на столе (пары атака/защита), колода с козырем, отбой, веер своих карт у камеры и
    /// рубашки в руках соперника. Всё раскладывается заново каждый кадр по публичному состоянию стола и своей
    /// руке; карта, сменившая место, перелетает туда сама. DurakTablePanel управляет выбором, целями и
    /// перетаскиванием, стол показывает их подсветкой и умеет сказать, какая карта под лучом.
    /// </summary>
    [DefaultExecutionOrder(600)] // after DurakSeatCamera (500), so the own fan sits where the camera is this frame
    public sealed class DurakTableView : MonoBehaviour
    {
        public const float MeasureSeconds = 1f;
        public const float FlySeconds = 0.35f;
        public const float FlyArc = 0.06f;
        /// <summary>Cards dealt in one frame leave the deck one after another, this far apart.</summary>
        public const float DealStagger = 0.08f;
        /// <summary>Cards held at an avatar's anchor: degrees between neighbours, the whole spread, depth between cards.</summary>
        public const float HoldDegrees = 7f;
        public const float HoldSpread = 60f;
        public const float HoldStack = 0.0008f;
        public const float HoldGrip = 0.02f;
        /// <summary>How far a hovered card of the own fan comes up, of a full lift (the selected one).</summary>
        public const float HoverLift = 0.6f;

        static readonly Color PlayableGlow = new Color(1f, 0.84f, 0.45f, 0.55f);
        static readonly Color SelectedGlow = new Color(1f, 0.72f, 0.30f, 0.95f);
        static readonly Color TargetGlow = new Color(0.55f, 0.90f, 1f, 0.85f);
        static readonly Color Unplayable = new Color(0.72f, 0.70f, 0.68f, 1f);

        /// <summary>Cards of the own hand that may be played now (filled by the panel).</summary>
        public readonly HashSet<string> Playable = new HashSet<string>();
        /// <summary>Table attack cards the active card may beat (filled by the panel).</summary>
        public readonly HashSet<string> Targets = new HashSet<string>();

        /// <summary>The local player's seat at this table; -1 draws it as a spectator sees it.</summary>
        public int MySeat { get; set; } = -1;
        public bool MyMove { get; set; }
        /// <summary>Where the own fan is held while the seat camera is on.</summary>
        public DurakSeatCamera FanSource { get; set; }
        public string Hovered { get; set; }
        public string Selected { get; set; }
        /// <summary>The card under the pointer in a drag: it hangs at DragPosition / DragRotation.</summary>
        public string Dragged { get; set; }
        public Vector3 DragPosition { get; set; }
        public Quaternion DragRotation { get; set; } = Quaternion.identity;
        public DurakTableLayout.Geometry Geometry => geometry;

        /// <summary>Where a card lies this frame and how it shows.</summary>
        struct Slot
        {
            public string Key;      // a card id, or a place for a hidden card ("deck:3", "hand1:0", "discard:5")
            public string Id;       // null: the back
            public Vector3 Position;
            public Quaternion Rotation;
            public bool Mine;       // in the own hand (pickable, glows when playable)
            public bool Attack;     // an attack card on the table (pickable, glows as a target)
            public bool Dealt;      // arrives from the deck one after another
        }

        struct Pending { public string Type, Target; }

        DurakTable table;
        DurakTableLayout.Geometry geometry;
        Vector3 measuredCenter;
        float measuredRadius = DurakTableLayout.ReferenceRadius;
        float nextMeasure;
        bool laidOut;
        readonly Dictionary<string, CardView> cards = new Dictionary<string, CardView>();
        readonly Dictionary<string, Pending> pending = new Dictionary<string, Pending>();
        readonly List<Slot> slots = new List<Slot>();
        readonly List<string> hand = new List<string>();
        readonly List<string> tableAttacks = new List<string>();
        readonly HashSet<PlayerAvatar> posed = new HashSet<PlayerAvatar>();

        public static DurakTableView Create(DurakTable table)
        {
            var go = new GameObject("DurakTableView");
            var view = go.AddComponent<DurakTableView>();
            view.table = table;
            view.Measure();
            return view;
        }

        // ------------------------------------------------------------------ panel input

        /// <summary>Shows the card as played at once; the next state confirms it, ClearPending takes it back.</summary>
        public void SetPending(string card, string type, string target)
        {
            if (string.IsNullOrEmpty(card)) return;
            pending[card] = new Pending { Type = type, Target = target };
        }

        public void ClearPending(string card)
        {
            if (card != null) pending.Remove(card);
        }

        /// <summary>The own hand card under the ray, nearest first.</summary>
        public string PickMyCard(Ray ray)
        {
            string best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < hand.Count; i++)
            {
                if (hand[i] == Dragged || !cards.TryGetValue(hand[i], out CardView view) || view == null) continue;
                if (HitCard(view.transform, ray, out float d) && d < bestDistance) { bestDistance = d; best = hand[i]; }
            }
            return best;
        }

        /// <summary>The attack card on the table under the ray.</summary>
        public string PickTableAttack(Ray ray)
        {
            string best = null;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < tableAttacks.Count; i++)
            {
                if (!cards.TryGetValue(tableAttacks[i], out CardView view) || view == null) continue;
                if (HitCard(view.transform, ray, out float d) && d < bestDistance) { bestDistance = d; best = tableAttacks[i]; }
            }
            return best;
        }

        /// <summary>The target (attack card) lying nearest to the point on the table, within maxDistance.</summary>
        public string NearestTarget(Vector3 point, float maxDistance)
        {
            string best = null;
            float bestDistance = maxDistance;
            foreach (string target in Targets)
            {
                if (!cards.TryGetValue(target, out CardView view) || view == null) continue;
                Vector3 d = view.HomePosition - point;
                d.y = 0f;
                if (d.magnitude <= bestDistance) { bestDistance = d.magnitude; best = target; }
            }
            return best;
        }

        /// <summary>The ray against the card's face rectangle (card space: x across, y along, z through).</summary>
        static bool HitCard(Transform card, Ray ray, out float distance)
        {
            distance = 0f;
            Quaternion inverse = Quaternion.Inverse(card.rotation);
            Vector3 origin = inverse * (ray.origin - card.position);
            Vector3 direction = inverse * ray.direction;
            if (Mathf.Abs(direction.z) < 1e-6f) return false;
            distance = -origin.z / direction.z;
            if (distance <= 0f) return false;
            Vector3 at = origin + direction * distance;
            return Mathf.Abs(at.x) <= CardAtlas.Size.x * 0.5f && Mathf.Abs(at.y) <= CardAtlas.Size.y * 0.5f;
        }

        // ------------------------------------------------------------------ match events

        public void OnMatchEvent(DurakMatchEvent e)
        {
            if (table == null) return;
            Vector3 at = geometry.Valid ? geometry.Center : table.transform.position;
            DurakAvatarPose pose = PoseOf(e.Seat);
            switch (e.Type)
            {
                case DurakWire.EventMatchStarted:
                    pending.Clear();
                    CozySound.Play(CozySound.CardShuffle, at);
                    break;
                case DurakWire.EventAttacked:
                case DurakWire.EventThrownIn:
                    if (e.Card != null) pending.Remove(e.Card);
                    CozySound.Play(CozySound.CardPlay, at);
                    if (pose != null) pose.Play(DurakAvatarPose.PlayState);
                    break;
                case DurakWire.EventDefended:
                    if (e.Card != null) pending.Remove(e.Card);
                    CozySound.Play(CozySound.CardPlay, at);
                    if (pose != null) pose.Play(DurakAvatarPose.DefendState);
                    break;
                case DurakWire.EventBoutTaken:
                    CozySound.Play(CozySound.CardTake, at);
                    if (pose != null) pose.Play(DurakAvatarPose.DrawState);
                    break;
                case DurakWire.EventBoutDiscarded:
                    CozySound.Play(CozySound.CardsDiscard, at);
                    break;
                case DurakWire.EventCardsDrawn:
                    CozySound.Play(CozySound.CardDeal, at);
                    if (pose != null) pose.Play(DurakAvatarPose.DrawState);
                    break;
                case DurakWire.EventMatchFinished:
                    // The winner's seat; -1 is a draw, which neither celebrates.
                    if (e.Seat < 0) break;
                    DurakAvatarPose winner = PoseOf(e.Seat), loser = PoseOf(1 - e.Seat);
                    if (winner != null) winner.Play(DurakAvatarPose.VictoryState);
                    if (loser != null) loser.Play(DurakAvatarPose.DefeatState);
                    break;
            }
        }

        // ------------------------------------------------------------------ every frame

        void LateUpdate()
        {
            if (table == null || !table.IsSpawned) return;
            float dt = Time.unscaledDeltaTime;
            if (Time.unscaledTime >= nextMeasure) Measure();
            else geometry = DurakTableLayout.Make(measuredCenter, measuredRadius, Viewer(), table.transform.forward);
            DurakPublicState state = table.State.Value;
            Poses(state, dt);
            Layout(state);
            Apply(dt);
            laidOut = true;
        }

        void Measure()
        {
            nextMeasure = Time.unscaledTime + MeasureSeconds;
            if (table == null) return;
            DurakTableLayout.Measure(table, out measuredCenter, out measuredRadius, null);
            geometry = DurakTableLayout.Make(measuredCenter, measuredRadius, Viewer(), table.transform.forward);
        }

        /// <summary>A seated player sees the table from their own place; a spectator from the camera.</summary>
        Vector3? Viewer()
        {
            PlayerAvatar me = MySeat >= 0 ? SeatAvatar(table.State.Value, MySeat) : null;
            if (me != null) return me.transform.position;
            Camera cam = Camera.main;
            return cam != null ? cam.transform.position : (Vector3?)null;
        }

        static PlayerAvatar SeatAvatar(DurakPublicState s, int seat)
        {
            if (seat < 0 || seat > 1 || !s.SeatTaken(seat)) return null;
            ulong client = s.SeatClient(seat);
            IReadOnlyList<PlayerAvatar> all = PlayerAvatar.All;
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && all[i].IsSpawned && all[i].OwnerClientId == client) return all[i];
            return null;
        }

        DurakAvatarPose PoseOf(int seat) => table != null ? DurakAvatarPose.For(SeatAvatar(table.State.Value, seat)) : null;

        /// <summary>The players hold their cards while a match runs; the layer fades out after it.</summary>
        void Poses(DurakPublicState s, float dt)
        {
            bool playing = s.PhaseValue == DurakTablePhase.Playing;
            for (int seat = 0; seat < 2; seat++)
            {
                PlayerAvatar avatar = SeatAvatar(s, seat);
                if (avatar == null) continue;
                posed.Add(avatar);
                DurakAvatarPose pose = DurakAvatarPose.For(avatar);
                pose.SetHolding(playing);
                pose.Tick(dt);
            }
        }

        void OnDestroy()
        {
            foreach (PlayerAvatar avatar in posed)
                if (avatar != null) DurakAvatarPose.For(avatar).Release();
        }

        // ------------------------------------------------------------------ where every card lies

        void Layout(DurakPublicState s)
        {
            slots.Clear();
            hand.Clear();
            tableAttacks.Clear();
            if (s.PhaseValue == DurakTablePhase.Lobby || !geometry.Valid) return;
            DurakTableLayout.Geometry g = geometry;
            string trumpSuit = s.TrumpSuit.ToString();

            // The own hand, when the private hand of this match and seat is here; sorted as it is shown.
            DurakPrivateHand mine = table.LastHand;
            bool knowHand = MySeat >= 0 && mine != null && mine.MatchNumber == s.MatchNumber && mine.Seat == MySeat;
            var onTable = new List<DurakPairText>(DurakWire.ParsePairs(s.Table.ToString()));
            var tableCards = new HashSet<string>();
            foreach (DurakPairText p in onTable) { tableCards.Add(p.Attack); if (p.IsBeaten) tableCards.Add(p.Defense); }

            // Pending cards: put on the table ahead of the state; dropped once the state shows them or they left the hand.
            var settled = new List<string>();
            foreach (var pair in pending)
                if (tableCards.Contains(pair.Key) || !knowHand || !mine.Cards.Contains(pair.Key)) settled.Add(pair.Key);
            foreach (string card in settled) pending.Remove(card);
            foreach (var pair in pending)
            {
                if (pair.Value.Type == DurakWire.Defend)
                {
                    int at = onTable.FindIndex(p => p.Attack == pair.Value.Target && !p.IsBeaten);
                    if (at >= 0) onTable[at] = new DurakPairText { Attack = onTable[at].Attack, Defense = pair.Key };
                }
                else onTable.Add(new DurakPairText { Attack = pair.Key, Defense = string.Empty });
            }

            if (knowHand)
            {
                foreach (string card in mine.Cards) if (!pending.ContainsKey(card)) hand.Add(card);
                hand.Sort((a, b) => CardAtlas.SortKey(a, trumpSuit).CompareTo(CardAtlas.SortKey(b, trumpSuit)));
            }

            // Table pairs.
            for (int i = 0; i < onTable.Count; i++)
            {
                DurakTableLayout.AttackPose(g, i, onTable.Count, onTable[i].Attack, out Vector3 ap, out Quaternion ar);
                slots.Add(new Slot { Key = onTable[i].Attack, Id = onTable[i].Attack, Position = ap, Rotation = ar, Attack = true });
                tableAttacks.Add(onTable[i].Attack);
                if (!onTable[i].IsBeaten) continue;
                DurakTableLayout.DefensePose(g, i, onTable.Count, onTable[i].Defense, out Vector3 dp, out Quaternion dr);
                slots.Add(new Slot { Key = onTable[i].Defense, Id = onTable[i].Defense, Position = dp, Rotation = dr });
            }

            // Deck and trump: the trump is the last card of the stock and lies face up under it.
            string trump = s.TrumpCard.ToString();
            int stock = s.StockCount;
            if (stock > 0 && trump.Length > 0)
            {
                DurakTableLayout.TrumpPose(g, out Vector3 tp, out Quaternion tr);
                slots.Add(new Slot { Key = trump, Id = trump, Position = tp, Rotation = tr });
                stock--;
            }
            for (int k = 0; k < stock; k++)
            {
                DurakTableLayout.DeckPose(g, k, out Vector3 kp, out Quaternion kr);
                slots.Add(new Slot { Key = "deck:" + k, Position = kp, Rotation = kr });
            }
            for (int k = 0; k < s.DiscardCount; k++)
            {
                DurakTableLayout.DiscardPose(g, k, out Vector3 xp, out Quaternion xr);
                slots.Add(new Slot { Key = "discard:" + k, Position = xp, Rotation = xr });
            }

            // Hands: the own one face up, every other one as backs.
            for (int seat = 0; seat < 2; seat++)
            {
                if (!s.SeatTaken(seat)) continue;
                bool own = seat == MySeat && knowHand;
                int n = own ? hand.Count : s.HandCount(seat);
                bool fan = false;
                Vector3 framePos = Vector3.zero;
                Quaternion frameRot = Quaternion.identity;
                if (seat == MySeat && FanSource != null) fan = FanSource.FanFrame(out framePos, out frameRot);
                if (!fan) HoldFrame(s, seat, out framePos, out frameRot);
                float step = CardFanMath.Step(CardFanMath.PlayerFan.Default, n);
                for (int i = 0; i < n; i++)
                {
                    string id = own ? hand[i] : null;
                    Vector3 p;
                    Quaternion r;
                    if (fan)
                    {
                        float lift = id != null && id == Selected ? 1f : id != null && id == Hovered ? HoverLift : 0f;
                        CardFanMath.PlayerSlot(CardFanMath.PlayerFan.Default, i, n, step, lift, out Vector3 lp, out Quaternion lr);
                        p = framePos + frameRot * lp;
                        r = frameRot * lr;
                    }
                    else CardFanMath.HoldSlot(framePos, frameRot, i, n, HoldDegrees, HoldSpread, HoldStack, HoldGrip, out p, out r);
                    slots.Add(new Slot { Key = own ? id : "hand" + seat + ":" + i, Id = id, Position = p, Rotation = r, Mine = own, Dealt = true });
                }
            }
        }

        /// <summary>Where a seat holds its cards: the avatar's fan bone, else above its lap facing the table, else the table's edge.</summary>
        void HoldFrame(DurakPublicState s, int seat, out Vector3 position, out Quaternion rotation)
        {
            PlayerAvatar avatar = SeatAvatar(s, seat);
            Transform anchor = avatar != null ? DurakAvatarPose.For(avatar).FanAnchor : null;
            if (anchor != null)
            {
                position = anchor.position;
                rotation = anchor.rotation;
                return;
            }
            if (avatar != null)
            {
                DurakTableLayout.HolderFrame(avatar.transform.position, geometry.Center - avatar.transform.position,
                    avatar.transform.lossyScale.y, out position, out rotation);
                return;
            }
            // Nobody to hold them: the seat's side of the table, the own seat nearest the viewer.
            bool near = seat == MySeat || (MySeat < 0 && seat == 0);
            Vector3 toTable = near ? geometry.Forward : -geometry.Forward;
            Vector3 seatAt = geometry.Center - toTable * (geometry.Radius + 0.3f) - Vector3.up * 0.5f;
            DurakTableLayout.HolderFrame(seatAt, toTable, 1f, out position, out rotation);
        }

        // ------------------------------------------------------------------ cards to their places

        void Apply(float dt)
        {
            // Views whose place is gone are kept aside: a card that left one place this frame is the one that
            // arrives at a new place (played from a hand, drawn from the deck, swept to the discard).
            var wanted = new HashSet<string>();
            foreach (Slot slot in slots) wanted.Add(slot.Key);
            var freedKnown = new List<CardView>();
            var freedHidden = new List<CardView>();
            var freedKeys = new List<string>();
            foreach (var pair in cards)
                if (!wanted.Contains(pair.Key)) freedKeys.Add(pair.Key);
            foreach (string key in freedKeys)
            {
                CardView view = cards[key];
                cards.Remove(key);
                if (view == null) continue;
                (view.IsKnown ? freedKnown : freedHidden).Add(view);
            }

            int dealt = 0;
            foreach (Slot slot in slots)
            {
                if (cards.TryGetValue(slot.Key, out CardView view) && view != null)
                {
                    view.SetHome(slot.Position, slot.Rotation);
                }
                else
                {
                    // A card that turns face up comes from a hidden place; one that turns face down, from a known one.
                    view = Take(slot.Id != null ? freedHidden : freedKnown) ?? Take(slot.Id != null ? freedKnown : freedHidden);
                    bool fresh = view == null;
                    if (fresh) view = CardView.Create(slot.Id, transform, "Card");
                    view.SetId(slot.Id);
                    cards[slot.Key] = view;
                    view.SetHome(slot.Position, slot.Rotation);
                    if (!laidOut) view.Snap();
                    else
                    {
                        // New cards come off the top of the deck.
                        Vector3 from = view.transform.position;
                        Quaternion fromRotation = view.transform.rotation;
                        if (fresh) DurakTableLayout.DeckPose(geometry, table.State.Value.StockCount, out from, out fromRotation);
                        float delay = slot.Dealt && fresh ? DealStagger * dealt++ : 0f;
                        view.Fly(from, fromRotation, FlySeconds, FlyArc, delay, true, null);
                    }
                }
                Show(view, slot);
            }
            foreach (CardView view in freedKnown) if (view != null) Destroy(view.gameObject);
            foreach (CardView view in freedHidden) if (view != null) Destroy(view.gameObject);

            foreach (var pair in cards)
            {
                CardView view = pair.Value;
                if (view == null) continue;
                if (pair.Key == Dragged)
                {
                    view.SetHome(DragPosition, DragRotation);
                    view.Snap();
                }
                else view.Step(dt);
            }
        }

        static CardView Take(List<CardView> from)
        {
            if (from.Count == 0) return null;
            CardView view = from[from.Count - 1];
            from.RemoveAt(from.Count - 1);
            return view;
        }

        void Show(CardView view, Slot slot)
        {
            view.SetPickable(slot.Mine || slot.Attack);
            view.SetShadows(!slot.Mine || FanSource == null || !FanSource.Active);
            Color glow = Color.clear;
            Color tint = Color.white;
            if (slot.Mine)
            {
                bool playable = MyMove && Playable.Contains(slot.Id);
                if (slot.Id == Selected || slot.Id == Dragged) glow = SelectedGlow;
                else if (playable) glow = PlayableGlow;
                if (MyMove && !playable) tint = Unplayable;
            }
            else if (slot.Attack && Targets.Contains(slot.Id)) glow = TargetGlow;
            view.SetGlow(glow);
            view.SetTint(tint);
        }
    }
}
