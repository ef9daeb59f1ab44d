/*
 * Declares shared types for networked features. These are chat line kinds, Durak table phases,
 * finish reasons and results, a match event record, and the callback contract for a table's
 * authoritative side. They also cover club NPC social state and pair enums, plus world interaction
 * targets and actions. Most enums are byte-backed and list explicit values; the seat and pair
 * enums use int.
 */
using Unity.Collections;
using Unity.Netcode;
using RalteVio.Net.Interactables;
using UnityEngine;

namespace RalteVio.Net
{
    public enum ChatLineKind : byte { Player = 0, System = 1, Local = 2 }

    // ===== Общий авторитетный стол =====

    public enum DurakTablePhase : byte { Lobby = 0, Playing = 1, Ended = 2 }
    public enum DurakTableFinish : byte { None = 0, OutOfCards = 1, Left = 2, Disconnected = 3, Aborted = 4 }
    /// <summary>
    /// Results name the winning seat by index 0 or 1. Aborted appears both as a finish reason and
    /// as a result.
    /// </summary>
    public enum DurakTableResult : byte { None = 0, Seat0Won = 1, Seat1Won = 2, Draw = 3, Aborted = 4 }

    public struct DurakMatchEvent
    {
        public string Type;
        public int Seat;
        public string Card, Target;
        public int Count;
    }

    /// <summary>
    /// Join, ready, command, leave and sync requests each carry a ulong sender. OnCommand also
    /// takes a command id and an expected revision. Tick receives a float time, and OnDespawn
    /// covers teardown.
    /// </summary>
    public interface IDurakTableAuthority
    {
        void OnJoin(ulong sender, int wantedSeat);
        void OnReady(ulong sender, bool ready);
        void OnCommand(ulong sender, string commandId, int expectedRevision, string type,
            string card, string target);
        void OnLeave(ulong sender);
        void OnSync(ulong sender);
        void Tick(float now);
        void OnDespawn();
    }

    // ===== Пары клубных NPC =====

    public struct SocialActorState
    {
        public bool Exists;
        public bool Seated;
        public bool InPair;
        public bool GettingUp;
        public bool Airborne;
        public bool UiBusy;
        public Vector3 Position;
    }

    /// <summary>
    /// Explicit int backing and fixed values keep each name tied to a stable number.
    /// </summary>
    public enum SeatKind : int { Sit = 0, Lie = 1 }

    public enum PairKind : int { None = 0, Hug = 1, HighFive = 2, Handshake = 3 }
    public enum PairRole : int { None = 0, A = 1, B = 2 }
    public enum PairStatus : int { None = 0, Pending = 1, Starting = 2, Ended = 3 }
}

namespace RalteVio.Net.Interactables
{
    // ===== Мировое взаимодействие =====

    public enum InteractTarget : byte { None = 0, Door = 1, RoomLight = 2, Lamp = 3, Furniture = 4 }
    /// <summary>
    /// Actions use a separate numbering from targets, so equal numbers do not mean the same thing
    /// across the two enums.
    /// </summary>
    public enum InteractAction : byte { None = 0, Door = 1, Water = 2, Light = 3, Flush = 4, Local = 5 }
}
