// Stand-in for Unity Netcode for GameObjects (Unity.Netcode, Unity.Netcode.Transports.UTP): the transport, which also connects simulated remote clients.
using UnityEngine;

namespace Unity.Netcode
{
    /// <summary>
    /// GetCurrentRtt gives 0, and UnityTransport adds ConnectRemoteClient and
    /// DisconnectRemoteClient, which call the NetworkManager to simulate remote clients.
    /// </summary>
    public abstract class NetworkTransport : MonoBehaviour
    {
        internal NetworkManager _manager;

        public virtual ulong GetCurrentRtt(ulong clientId) => 0;
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null) =>
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };

        public ulong ConnectRemoteClient(byte[] payload = null) => (_manager ? _manager : GetComponent<NetworkManager>()).ConnectRemote(payload);

        public void DisconnectRemoteClient(ulong clientId) => (_manager ? _manager : GetComponent<NetworkManager>()).DisconnectClient(clientId);
    }
}
