// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): NetworkVariable<T> keeping its value and raising OnValueChanged.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission { Everyone, Owner }

    public enum NetworkVariableWritePermission { Server, Owner }

    public abstract class NetworkVariableBase
    {
        protected NetworkVariableBase(NetworkVariableReadPermission readPerm, NetworkVariableWritePermission writePerm)
        {
            ReadPerm = readPerm;
            WritePerm = writePerm;
        }

        public NetworkVariableReadPermission ReadPerm;
        public NetworkVariableWritePermission WritePerm;
    }

    [Serializable]
    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        [NonSerialized] public OnValueChangedDelegate OnValueChanged;
        private T _value;

        public NetworkVariable(T value = default, NetworkVariableReadPermission readPerm = NetworkVariableReadPermission.Everyone,
            NetworkVariableWritePermission writePerm = NetworkVariableWritePermission.Server) : base(readPerm, writePerm) => _value = value;

        public T Value
        {
            get => _value;
            // Unlike NGO, which rejects a write that WritePerm doesn't allow and syncs the value
            // to other peers, this setter does neither.
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                var previous = _value;
                _value = value;
                OnValueChanged?.Invoke(previous, value);
            }
        }
    }
}
