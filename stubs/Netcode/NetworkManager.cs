// Stand-in for Unity Netcode for GameObjects (Unity.Netcode): NetworkManager, in-process server/host with simulated remote clients.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        private static NetworkManager _singleton;
        private static readonly List<NetworkManager> _servers = new List<NetworkManager>();

        static NetworkManager() => EngineHost.OnReset += () =>
        {
            _singleton = null;
            _servers.Clear();
        };

        public static NetworkManager Singleton => _singleton ? _singleton : _servers.FirstOrDefault(s => s);

        public NetworkConfig NetworkConfig = new NetworkConfig();
        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        public event Action OnServerStarted;
        public event Action<bool> OnServerStopped;
        public event Action OnTransportFailure;
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

        private readonly Dictionary<ulong, NetworkClient> _clients = new Dictionary<ulong, NetworkClient>();
        private NetworkSpawnManager _spawnManager;
        private NetworkSceneManager _sceneManager;
        private NetworkManager _server, _hostClient;
        private bool _isServer, _isClient;
        private ulong _nextClientId = 1;
        internal ulong _nextObjectId = 1;

        public ulong ServerClientId => 0;
        public ulong LocalClientId => 0;
        public bool IsServer => Server != null;
        public bool IsClient => _isClient;
        public bool IsHost => IsServer && _isClient;
        public bool IsListening => _isServer || _isClient;
        public bool IsConnectedClient => _isClient && Server != null;
        public bool ShutdownInProgress { get; private set; }
        public string DisconnectReason { get; private set; } = string.Empty;
        internal NetworkManager Server => _isServer ? this : _server && _server._isServer ? _server : null;
        public Dictionary<ulong, NetworkClient> ConnectedClients => Server?._clients ?? _clients;
        public IReadOnlyList<NetworkClient> ConnectedClientsList => ConnectedClients.Values.ToList();
        public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();
        public NetworkClient LocalClient => _isClient && ConnectedClients.TryGetValue(LocalClientId, out var c) ? c : null;
        public NetworkSceneManager SceneManager => _sceneManager ??= new NetworkSceneManager(this);
        public NetworkSpawnManager SpawnManager => Server != null && Server != this ? Server.SpawnManager : _spawnManager ??= new NetworkSpawnManager(this);
        public NetworkTime ServerTime => new NetworkTime(NetworkConfig.TickRate, Time.time);
        public NetworkTime LocalTime => ServerTime;
        private NetworkTransport Transport => NetworkConfig.NetworkTransport ? NetworkConfig.NetworkTransport : NetworkConfig.NetworkTransport = GetComponent<NetworkTransport>();

        private void Awake() => _singleton = this;

        private void OnEnable() => _singleton = this;

        private void OnDestroy()
        {
            Shutdown();
            if (_singleton == (object)this) _singleton = null;
        }

        public bool StartServer() => StartListening(false);

        public bool StartHost() => StartListening(true);

        private bool StartListening(bool host)
        {
            if (IsListening) return false;
            _servers.RemoveAll(s => !s);
            _servers.Add(this);
            _isServer = true;
            DisconnectReason = string.Empty;
            if (Transport) Transport._manager = this;
            OnServerStarted?.Invoke();
            if (host)
            {
                _isClient = true;
                Approve(ServerClientId, null);
            }
            return true;
        }

        public bool StartClient()
        {
            if (IsListening) return false;
            var port = Transport is Transports.UTP.UnityTransport t ? t.ConnectionData.Port : 0;
            _server = _servers.FirstOrDefault(s => s && s._isServer && !s._isClient && (port == 0 || !(s.Transport is Transports.UTP.UnityTransport st) || st.ConnectionData.Port == port));
            _isClient = true;
            DisconnectReason = "Failed to connect to server.";
            if (_server != null)
            {
                _server._isClient = true;
                _server._hostClient = this;
                var rejection = _server.Approve(ServerClientId, null);
                if (rejection == null) return true;
                DisconnectReason = rejection;
                _server._isClient = false;
                _server._hostClient = null;
                _server = null;
            }
            Action fail = null;
            fail = () =>
            {
                EngineHost.OnFrame -= fail;
                if (!_isClient || _server != null) return;
                _isClient = false;
                OnClientDisconnectCallback?.Invoke(LocalClientId);
            };
            EngineHost.OnFrame += fail;
            return true;
        }

        private string Approve(ulong clientId, byte[] payload)
        {
            var response = new ConnectionApprovalResponse { Approved = true, CreatePlayerObject = NetworkConfig.PlayerPrefab != null };
            ConnectionApprovalCallback?.Invoke(new ConnectionApprovalRequest { ClientNetworkId = clientId, Payload = payload ?? Array.Empty<byte>() }, response);
            if (!response.Approved) return response.Reason ?? string.Empty;
            _clients[clientId] = new NetworkClient { ClientId = clientId };
            if (response.CreatePlayerObject && NetworkConfig.PlayerPrefab)
            {
                var player = Instantiate(NetworkConfig.PlayerPrefab, response.Position ?? Vector3.zero, response.Rotation ?? Quaternion.identity);
                player.GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId);
            }
            Raise(OnClientConnectedCallback, _hostClient?.OnClientConnectedCallback, clientId);
            return null;
        }

        private static void Raise(Action<ulong> own, Action<ulong> hostView, ulong clientId)
        {
            own?.Invoke(clientId);
            hostView?.Invoke(clientId);
        }

        internal ulong ConnectRemote(byte[] payload)
        {
            if (!_isServer) throw new InvalidOperationException("The server is not listening.");
            var id = _nextClientId++;
            Approve(id, payload);
            return id;
        }

        public void DisconnectClient(ulong clientId) => DisconnectClient(clientId, string.Empty);

        public void DisconnectClient(ulong clientId, string reason)
        {
            if (Server != this)
            {
                Server?.DisconnectClient(clientId, reason);
                return;
            }
            if (!_clients.TryGetValue(clientId, out var client)) return;
            Raise(OnClientDisconnectCallback, _hostClient?.OnClientDisconnectCallback, clientId);
            if (client.PlayerObject && client.PlayerObject.IsSpawned) client.PlayerObject.Despawn();
            foreach (var o in SpawnManager.SpawnedObjects.Values.ToList())
                if (clientId != ServerClientId && o.OwnerClientId == clientId)
                {
                    if (o.DontDestroyWithOwner) o.RemoveOwnership();
                    else o.Despawn();
                }
            _clients.Remove(clientId);
            if (clientId != ServerClientId) return;
            _isClient = false;
            if (_hostClient)
            {
                _hostClient.DisconnectReason = reason;
                _hostClient.Stop();
                _hostClient = null;
            }
        }

        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!IsListening || ShutdownInProgress) return;
            ShutdownInProgress = true;
            if (_isServer)
            {
                var wasHost = IsHost;
                if (_isClient) DisconnectClient(ServerClientId);
                foreach (var o in SpawnManager.SpawnedObjects.Values.ToList())
                {
                    var player = o.IsPlayerObject;
                    o.Despawn(false);
                    if (player) Destroy(o.gameObject);
                }
                _clients.Clear();
                _servers.Remove(this);
                Stop();
                OnServerStopped?.Invoke(wasHost);
            }
            else if (Server != null) _server.DisconnectClient(ServerClientId);
            Stop();
            ShutdownInProgress = false;
        }

        private void Stop()
        {
            _isServer = _isClient = false;
            _server = null;
        }
    }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public uint TickRate = 30;
    }

    public class NetworkClient
    {
        public ulong ClientId;
        public NetworkObject PlayerObject;
    }

    public class ConnectionApprovalRequest
    {
        public ulong ClientNetworkId;
        public byte[] Payload;
    }

    public class ConnectionApprovalResponse
    {
        public bool Approved;
        public bool CreatePlayerObject;
        public Vector3? Position;
        public Quaternion? Rotation;
        public string Reason;
    }

    public class NetworkSpawnManager
    {
        private readonly NetworkManager _manager;
        public readonly Dictionary<ulong, NetworkObject> SpawnedObjects = new Dictionary<ulong, NetworkObject>();

        internal NetworkSpawnManager(NetworkManager manager) => _manager = manager;

        public NetworkObject GetPlayerNetworkObject(ulong clientId) => _manager.ConnectedClients.TryGetValue(clientId, out var c) ? c.PlayerObject : null;
        public NetworkObject GetLocalPlayerObject() => _manager.LocalClient?.PlayerObject;
    }

    public enum SceneEventProgressStatus { None, Started, ServerOnlyAction }

    public class NetworkSceneManager
    {
        private readonly NetworkManager _manager;

        internal NetworkSceneManager(NetworkManager manager) => _manager = manager;

        public SceneEventProgressStatus LoadScene(string sceneName, LoadSceneMode loadSceneMode)
        {
            if (!_manager.IsServer) return SceneEventProgressStatus.ServerOnlyAction;
            UnityEngine.SceneManagement.SceneManager.LoadScene(sceneName, loadSceneMode);
            return SceneEventProgressStatus.Started;
        }
    }

    public struct NetworkTime
    {
        public NetworkTime(uint tickRate, double time)
        {
            TickRate = tickRate;
            Time = time;
        }

        public uint TickRate { get; }
        public double Time { get; }
        public float TimeAsFloat => (float)Time;
        public int Tick => (int)(Time * TickRate);
    }
}
