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
        public bool DontDestroy = true;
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
        private Action _leaveRemote;
        private ulong _nextClientId = 1;
        internal ulong _nextObjectId = 1;

        public ulong ServerClientId => 0;
        public ulong LocalClientId => _actingClientId ?? 0;
        private ulong? _actingClientId;

        // Host-facing: runs an action as the given client's own process would (that client's player is the local player there).
        public void ActAsClient(ulong clientId, Action action)
        {
            var was = _actingClientId;
            _actingClientId = clientId;
            try { action(); }
            finally { _actingClientId = was; }
        }

        private bool _clientProcess;

        // Host-facing: runs an action in that client's own process: the client is local there and nothing is the server.
        public void ActAsClientProcess(ulong clientId, Action action)
        {
            var was = _clientProcess;
            _clientProcess = true;
            try { ActAsClient(clientId, action); }
            finally { _clientProcess = was; }
        }
        public bool IsServer => Server != null && !_clientProcess;
        public bool IsClient => _isClient || _clientProcess;
        public bool IsHost => IsServer && _isClient;
        public bool IsListening => _isServer || _isClient;
        public bool IsConnectedClient => _isClient && (Server != null || _leaveRemote != null);
        public bool ShutdownInProgress { get; private set; }
        public string DisconnectReason { get; private set; } = string.Empty;
        internal NetworkManager Server => _isServer ? this : _server && _server._isServer ? _server : null;
        public Dictionary<ulong, NetworkClient> ConnectedClients => Server?._clients ?? _clients;
        public IReadOnlyList<NetworkClient> ConnectedClientsList => ConnectedClients.Values.ToList();
        public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();
        public NetworkClient LocalClient => IsClient && ConnectedClients.TryGetValue(LocalClientId, out var c) ? c : null;
        public NetworkSceneManager SceneManager => _sceneManager ??= new NetworkSceneManager(this);
        public NetworkSpawnManager SpawnManager => Server != null && Server != this ? Server.SpawnManager : _spawnManager ??= new NetworkSpawnManager(this);
        public NetworkTime ServerTime => new NetworkTime(NetworkConfig.TickRate, Time.time);
        public NetworkTime LocalTime => ServerTime;
        private NetworkTransport Transport => NetworkConfig.NetworkTransport ? NetworkConfig.NetworkTransport : NetworkConfig.NetworkTransport = GetComponent<NetworkTransport>();

        private void Awake() => _singleton = this;

        private void OnEnable()
        {
            _singleton = this;
            if (DontDestroy && transform.parent == null) DontDestroyOnLoad(gameObject);
        }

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
            if (Transport is Transports.UTP.UnityTransport ut) Shared[ut.ConnectionData.Port] = JoinFromElsewhere;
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
            if (port != 0 && !_servers.Any(s => s && s.Transport is Transports.UTP.UnityTransport st && st.ConnectionData.Port == port) && Shared.TryGetValue(port, out var join))
            {
                join(() => NextFrame(() =>
                {
                    _leaveRemote = null;
                    Stop();
                    OnClientDisconnectCallback?.Invoke(LocalClientId);
                }), leave => NextFrame(() =>
                {
                    Debug.Log($"[NetworkManager] Connected as a client to the server on port {port}");
                    _leaveRemote = leave;
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                }));
                return true;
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
            if (_remoteDrops.Remove(clientId, out var drop)) drop();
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

        // Servers of the other builds (AssemblyLoadContexts) of one host process, by port; only framework types cross.
        // A client there joins as a remote client: join(onDropped, onJoined(leave)), answered on the server's next frame.
        private static Dictionary<int, Action<Action, Action<Action>>> Shared
        {
            get
            {
                lock (AppDomain.CurrentDomain)
                {
                    if (!(AppDomain.CurrentDomain.GetData("ngo.servers") is Dictionary<int, Action<Action, Action<Action>>> d))
                        AppDomain.CurrentDomain.SetData("ngo.servers", d = new Dictionary<int, Action<Action, Action<Action>>>());
                    return d;
                }
            }
        }

        private readonly Dictionary<ulong, Action> _remoteDrops = new Dictionary<ulong, Action>();

        private static void NextFrame(Action action)
        {
            Action once = null;
            once = () =>
            {
                EngineHost.OnFrame -= once;
                action();
            };
            EngineHost.OnFrame += once;
        }

        private void JoinFromElsewhere(Action dropped, Action<Action> joined) => NextFrame(() =>
        {
            if (!_isServer) return;
            var id = ConnectRemote(null);
            Debug.Log($"[NetworkManager] Client {id} connected from another build");
            _remoteDrops[id] = dropped;
            joined(() => NextFrame(() => DisconnectClient(id)));
        });

        private void Stop()
        {
            if (_isServer && Transport is Transports.UTP.UnityTransport ut && Shared.TryGetValue(ut.ConnectionData.Port, out var j) && j == (Action<Action, Action<Action>>)JoinFromElsewhere) Shared.Remove(ut.ConnectionData.Port);
            if (_leaveRemote != null)
            {
                var leave = _leaveRemote;
                _leaveRemote = null;
                leave();
            }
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
