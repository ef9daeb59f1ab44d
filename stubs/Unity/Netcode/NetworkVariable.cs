// Stand-in for Netcode for GameObjects: NetworkVariable and NetworkList. Spawned objects are shared in this process, so
// each holds one value per object and raises OnValueChanged / OnListChanged, where it is written, when it changes.
// Only the server may write a spawned object's variable (the one permission the callers use): a client writing throws.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone }
    public enum NetworkVariableWritePermission { Server }

    [Serializable]
    public abstract partial class NetworkVariableBase
    {
        internal NetworkBehaviour behaviour;

        internal void CheckWrite()
        {
            if (behaviour != null && behaviour.IsSpawned && NetSide.Current.Server == null) throw new InvalidOperationException("Client is not allowed to write to this NetworkVariable");
        }
    }

    [Serializable]
    public partial class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        /// <summary>A property (not a field) so that Instantiate does not hand a clone the original's handlers.</summary>
        public OnValueChangedDelegate OnValueChanged { get; set; }

        [SerializeField] T m_InternalValue;

        public NetworkVariable() { }

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server)
        {
            m_InternalValue = value;
        }

        public T Value
        {
            get => m_InternalValue;
            set
            {
                CheckWrite();
                if (EqualityComparer<T>.Default.Equals(m_InternalValue, value)) return;
                var previous = m_InternalValue;
                m_InternalValue = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }

    public partial struct NetworkListEvent<T> { }

    public partial class NetworkList<T> : NetworkVariableBase where T : unmanaged, IEquatable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);
        public event OnListChangedDelegate OnListChanged;

        readonly List<T> list = new List<T>();

        public int Count => list.Count;

        public T this[int index]
        {
            get => list[index];
            set
            {
                CheckWrite();
                list[index] = value;
                OnListChanged?.Invoke(new NetworkListEvent<T>());
            }
        }

        public void Add(T item)
        {
            CheckWrite();
            list.Add(item);
            OnListChanged?.Invoke(new NetworkListEvent<T>());
        }

        public void RemoveAt(int index)
        {
            CheckWrite();
            list.RemoveAt(index);
            OnListChanged?.Invoke(new NetworkListEvent<T>());
        }
    }
}
