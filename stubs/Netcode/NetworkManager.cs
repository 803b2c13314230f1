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

        /// <summary>
        /// When no manager holds the singleton, this stub falls back to the first live server;
        /// NGO's Singleton is only the manager that set itself and is null otherwise.
        /// </summary>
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
        private bool _joinedRemote;
        private Action<object[]> _toServer;
        private ulong _remoteId;
        private ulong _nextClientId = 1;
        internal ulong _nextObjectId = 1;

        public ulong ServerClientId => 0;
        public ulong LocalClientId => _actingClientId ?? _remoteId;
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
            RpcForwarding.Install();
            _clientProcess = true;
            try { ActAsClient(clientId, action); }
            finally { _clientProcess = was; }
        }
        // A ServerRpc called in a client's own process (ActAsClientProcess) runs on the server (host semantics), sent by that client.
        internal bool RunOnServer(Action<ulong> rpc)
        {
            if (!_clientProcess) return false;
            _clientProcess = false;
            try { rpc(LocalClientId); }
            finally { _clientProcess = true; }
            return true;
        }
        public bool IsServer => Server != null && !_clientProcess;
        public bool IsClient => _isClient || _clientProcess || _actingClientId != null; // acting as a client (ActAsClient): its process is a client
        public bool IsHost => IsServer && _isClient;
        public bool IsListening => _isServer || _isClient;
        public bool IsConnectedClient => _isClient && (Server != null || _joinedRemote);
        internal bool IsRemoteClient => _joinedRemote && !_clientProcess;
        public bool ShutdownInProgress { get; private set; }
        public string DisconnectReason { get; private set; } = string.Empty;
        internal NetworkManager Server => _isServer ? this : _server && _server._isServer ? _server : null;
        /// <summary>
        /// On a client this returns the server's table or its own, whereas NGO throws
        /// NotServerException when ConnectedClients is read anywhere but on the server.
        /// </summary>
        public Dictionary<ulong, NetworkClient> ConnectedClients => Server?._clients ?? _clients;
        public IReadOnlyList<NetworkClient> ConnectedClientsList => ConnectedClients.Values.ToList();
        public IReadOnlyList<ulong> ConnectedClientsIds => ConnectedClients.Keys.ToList();
        public NetworkClient LocalClient => IsClient && ConnectedClients.TryGetValue(LocalClientId, out var c) ? c : null;
        public NetworkSceneManager SceneManager => _sceneManager ??= new NetworkSceneManager(this);
        public NetworkSpawnManager SpawnManager => Server != null && Server != this ? Server.SpawnManager : _spawnManager ??= new NetworkSpawnManager(this);
        /// <summary>
        /// Both times are plain Time.time here, so LocalTime equals ServerTime; in NGO they are
        /// tick-synchronised and on a client LocalTime runs ahead of ServerTime.
        /// </summary>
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
                // In this stub a client that finds a plain in-process server joins it under
                // ServerClientId (0) as that server's host client, so the server turns IsHost; in
                // NGO a client receives its own non-zero id and the server stays a plain server.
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
                Action<object[]> link = null;
                link = _toServer = join(m => NextFrame(() =>
                {
                    if (_toServer != link && (_toServer != null || (string)m[0] != "dropped")) return;
                    FromServer(port, m);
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

        // Network prefabs this build can instantiate when the server spawns an object (NGO: NetworkConfig.Prefabs).
        public bool AddNetworkPrefab(GameObject prefab)
        {
            NetworkConfig.Prefabs.Add(new NetworkPrefab { Prefab = prefab });
            return true;
        }

        private string Approve(ulong clientId, byte[] payload)
        {
            // The response starts approved here, so a callback that never sets Approved lets the
            // client in; in NGO it starts unapproved, and the callback is consulted only when
            // NetworkConfig.ConnectionApproval is on, a flag this stub lacks.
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
            // A call made off the server is passed on to the server here, where NGO throws
            // NotServerException instead.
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
            if (_remotes.Remove(clientId, out var remote)) remote(new object[] { "dropped" });
            // Disconnecting ServerClientId here also ends the host's client side and stops its
            // host client manager, which NGO refuses with an error pointing to Shutdown.
            if (clientId != ServerClientId) return;
            _isClient = false;
            if (_hostClient)
            {
                _hostClient.DisconnectReason = reason;
                _hostClient.Stop();
                _hostClient = null;
            }
        }

        /// <summary>
        /// This stub shuts down at once and ignores discardMessageQueue; NGO only flags
        /// ShutdownInProgress here and finishes the shutdown in a later update.
        /// </summary>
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
        // A client there joins as a remote client: toServer = join(toClient); messages (object[] of framework values) are
        // handled on the receiver's next frame. Server to client: joined(id, spawned objects), spawn, despawn, dropped;
        // client to server: rpc(object id, behaviour index, method, arguments), leave.
        private static Dictionary<int, Func<Action<object[]>, Action<object[]>>> Shared
        {
            get
            {
                lock (AppDomain.CurrentDomain)
                {
                    if (!(AppDomain.CurrentDomain.GetData("ngo.servers") is Dictionary<int, Func<Action<object[]>, Action<object[]>>> d))
                        AppDomain.CurrentDomain.SetData("ngo.servers", d = new Dictionary<int, Func<Action<object[]>, Action<object[]>>>());
                    return d;
                }
            }
        }

        private readonly Dictionary<ulong, Action<object[]>> _remotes = new Dictionary<ulong, Action<object[]>>();

        internal void SendToRemotes(object[] message)
        {
            foreach (var remote in _remotes.Values.ToList()) remote(message);
        }

        internal void SendToServer(object[] message) => _toServer?.Invoke(message);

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

        private Action<object[]> JoinFromElsewhere(Action<object[]> toClient)
        {
            ulong id = 0;
            NextFrame(() =>
            {
                if (!_isServer) return;
                id = ConnectRemote(null);
                Debug.Log($"[NetworkManager] Client {id} connected from another build");
                _remotes[id] = toClient;
                toClient(new object[] { "joined", id, SpawnManager.SpawnedObjects.Values.Select(o => (object)o.Describe()).ToArray() });
            });
            return m => NextFrame(() =>
            {
                if (id == 0 || !_clients.ContainsKey(id)) return;
                if ((string)m[0] == "leave") DisconnectClient(id);
                else if (SpawnManager.SpawnedObjects.TryGetValue((ulong)m[1], out var o)) RpcForwarding.Invoke(o.Behaviours[(int)m[2]], (string)m[3], (byte[])m[4], id);
            });
        }

        private void FromServer(int port, object[] m)
        {
            switch ((string)m[0])
            {
                case "joined":
                    Debug.Log($"[NetworkManager] Connected as a client to the server on port {port}");
                    _joinedRemote = true;
                    _remoteId = (ulong)m[1];
                    _clients[_remoteId] = new NetworkClient { ClientId = _remoteId };
                    RpcForwarding.Install();
                    foreach (object[] o in (object[])m[2]) SpawnReplica(o);
                    OnClientConnectedCallback?.Invoke(LocalClientId);
                    break;
                case "spawn":
                    SpawnReplica((object[])m[1]);
                    break;
                case "despawn":
                    if (SpawnManager.SpawnedObjects.TryGetValue((ulong)m[1], out var spawned)) spawned.Despawn();
                    break;
                case "dropped":
                    _toServer = null;
                    Stop();
                    OnClientDisconnectCallback?.Invoke(LocalClientId);
                    break;
            }
        }

        // The client's own copy of an object the server spawned: from the prefab registered under the same name.
        private void SpawnReplica(object[] d)
        {
            // Replicas are matched to registered prefabs by name here, where NGO matches them by
            // the NetworkObject's GlobalObjectIdHash.
            var prefab = NetworkConfig.Prefabs.Prefabs.Select(p => p.Prefab).FirstOrDefault(p => p && p.name == (string)d[1]);
            if (!prefab) Debug.LogWarning($"[NetworkManager] No network prefab \"{d[1]}\" is registered; object {d[0]} is not spawned here");
            else Instantiate(prefab).GetComponent<NetworkObject>().SpawnReplica(this, (ulong)d[0], (ulong)d[2], (bool)d[3]);
        }

        private void Stop()
        {
            if (_isServer && Transport is Transports.UTP.UnityTransport ut && Shared.TryGetValue(ut.ConnectionData.Port, out var j) && j == (Func<Action<object[]>, Action<object[]>>)JoinFromElsewhere) Shared.Remove(ut.ConnectionData.Port);
            if (_joinedRemote)
            {
                _joinedRemote = false;
                foreach (var o in SpawnManager.SpawnedObjects.Values.ToList()) o.Despawn();
                _clients.Clear();
            }
            if (_toServer != null)
            {
                var toServer = _toServer;
                _toServer = null;
                toServer(new object[] { "leave" });
            }
            _isServer = _isClient = false;
            _server = null;
        }
    }

    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public NetworkPrefabs Prefabs = new NetworkPrefabs();
        public uint TickRate = 30;
    }

    public class NetworkPrefabs
    {
        private readonly List<NetworkPrefab> _prefabs = new List<NetworkPrefab>();
        public IReadOnlyList<NetworkPrefab> Prefabs => _prefabs;
        public void Add(NetworkPrefab networkPrefab) => _prefabs.Add(networkPrefab);
    }

    public class NetworkPrefab
    {
        public GameObject Prefab;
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
            // Only this process loads the scene here; NGO also makes the connected clients load
            // it.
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
