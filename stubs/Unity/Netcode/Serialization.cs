// Stand-in for Netcode for GameObjects: the serialization interfaces INetworkSerializable types implement. Values stay
// in this one process (structs are copied), so nothing here is written to bytes; BufferSerializer hands each
// SerializeValue to its reader/writer as Netcode's does.
using Unity.Collections;

namespace Unity.Netcode
{
    public partial interface IReaderWriter
    {
        void SerializeValue<T>(ref T value) where T : unmanaged;
        void SerializeValue(ref FixedString32Bytes value);
        void SerializeValue(ref FixedString64Bytes value);
        void SerializeValue(ref FixedString128Bytes value);
    }

    public partial interface INetworkSerializable
    {
        void NetworkSerialize<T>(BufferSerializer<T> serializer) where T : IReaderWriter;
    }

    public ref partial struct BufferSerializer<TReaderWriter> where TReaderWriter : IReaderWriter
    {
        TReaderWriter implementation;

        public void SerializeValue<T>(ref T value) where T : unmanaged => implementation.SerializeValue(ref value);
        public void SerializeValue(ref FixedString32Bytes value) => implementation.SerializeValue(ref value);
        public void SerializeValue(ref FixedString64Bytes value) => implementation.SerializeValue(ref value);
        public void SerializeValue(ref FixedString128Bytes value) => implementation.SerializeValue(ref value);
    }
}
