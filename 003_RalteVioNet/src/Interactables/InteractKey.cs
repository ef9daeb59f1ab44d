using System;
using Unity.Netcode;

namespace RalteVio.Net.Interactables
{
    /// <summary>
    /// Адрес состояния одного интерактивного предмета: вид цели, действие, сетевой объект и номер.
    /// Один и тот же ключ строится на каждом пире из одних данных, поэтому годится для словарей и
    /// как аргумент RPC.
    /// </summary>
    [Serializable]
    public struct InteractKey : INetworkSerializable, IEquatable<InteractKey>
    {
        public InteractTarget Kind;
        public InteractAction Action;
        /// <summary>
        /// NetworkObjectId of the furniture; 0 for doors and room lights, which belong to the
        /// template.
        /// </summary>
        public ulong ObjectId;
        public int Index;

        /// <summary>
        /// A default key has Kind None and addresses nothing.
        /// </summary>
        public bool IsValid => Kind != InteractTarget.None;

        /// <summary>
        /// Doors and room lights come from the apartment template, so their states are dropped when
        /// the template changes.
        /// </summary>
        public bool IsTemplate => Kind == InteractTarget.Door || Kind == InteractTarget.RoomLight;

        public static InteractKey Furniture(ulong objectId, InteractAction action, int index)
            => new InteractKey { Kind = InteractTarget.Furniture, Action = action, ObjectId = objectId, Index = index };

        public static InteractKey Door(int index)
            => new InteractKey { Kind = InteractTarget.Door, Action = InteractAction.Door, Index = index };

        /// <summary>
        /// Field order is the wire format. Enums travel as bytes.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            byte kind = (byte)Kind;
            byte action = (byte)Action;
            serializer.SerializeValue(ref kind);
            serializer.SerializeValue(ref action);
            serializer.SerializeValue(ref ObjectId);
            serializer.SerializeValue(ref Index);
            Kind = (InteractTarget)kind;
            Action = (InteractAction)action;
        }

        public bool Equals(InteractKey other) =>
            Kind == other.Kind && Action == other.Action && ObjectId == other.ObjectId && Index == other.Index;

        public override bool Equals(object obj) => obj is InteractKey other && Equals(other);

        public override int GetHashCode()
        {
            unchecked
            {
                int h = 17;
                h = h * 31 + (int)Kind;
                h = h * 31 + (int)Action;
                h = h * 31 + ObjectId.GetHashCode();
                h = h * 31 + Index;
                return h;
            }
        }

        /// <summary>
        /// Stable text for logs and sound keys, for example "door#2" or "furniture:41/Water#0".
        /// </summary>
        public override string ToString()
        {
            if (Kind == InteractTarget.Furniture) return "furniture:" + ObjectId + "/" + Action + "#" + Index;
            return Kind.ToString().ToLowerInvariant() + "#" + Index;
        }
    }

    /// <summary>
    /// Одна строка общего состояния: ключ и его значение (0 = выключено).
    /// </summary>
    [Serializable]
    public struct InteractEntry : INetworkSerializable, IEquatable<InteractEntry>
    {
        public InteractKey Key;
        public byte Value;

        public void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter
        {
            Key.NetworkSerialize(serializer);
            serializer.SerializeValue(ref Value);
        }

        public bool Equals(InteractEntry other) => Key.Equals(other.Key) && Value == other.Value;

        public override bool Equals(object obj) => obj is InteractEntry other && Equals(other);

        public override int GetHashCode() => Key.GetHashCode() * 31 + Value;
    }
}
