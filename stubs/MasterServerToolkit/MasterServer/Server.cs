// Stand-in for MasterServerToolkit.MasterServer (MasterServerToolkit): servers listening on an in-process port, modules, the client connector.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using MasterServerToolkit.Networking;
using UnityEngine;
using UnityEngine.Events;

namespace MasterServerToolkit.MasterServer
{
    public class ServerBehaviour : MonoBehaviour
    {
        private readonly Dictionary<int, IPeer> _peers = new Dictionary<int, IPeer>();
        private readonly Dictionary<ushort, IPacketHandler> _handlers = new Dictionary<ushort, IPacketHandler>();
        private readonly List<BaseServerModule> _modules = new List<BaseServerModule>();
        private int _nextPeerId;

        [SerializeField] protected int serverPort = 5000;
        [SerializeField] protected bool autoStart = true;

        public event Action<IPeer> OnPeerConnectedEvent;
        public event Action<IPeer> OnPeerDisconnectedEvent;
        public event Action OnServerStartedEvent;
        public event Action OnServerStoppedEvent;

        public int Port { get => serverPort; set => serverPort = value; }
        public bool IsRunning { get; private set; }
        public int CurrentPeersCount => _peers.Count;

        protected virtual void Start()
        {
            if (autoStart) StartServer();
        }

        protected virtual void OnDestroy() => StopServer();

        public void StartServer() => StartServer(serverPort);

        public virtual void StartServer(int port)
        {
            if (IsRunning) return;
            // Unlike MasterServerToolkit, which opens a network listener, this stub only claims
            // the port in MstLoop's process-wide table. The claim fails when another server in
            // this process, or in another build of this host, already holds that port.
            if (!MstLoop.Listen(port, this))
            {
                Debug.LogError($"[{GetType().Name}] Port {port} is already in use");
                return;
            }
            serverPort = port;
            IsRunning = true;
            Debug.Log($"[{GetType().Name}] Listening on port {port}");
            foreach (var module in GetComponentsInChildren<BaseServerModule>(true).Except(_modules).ToArray())
            {
                _modules.Add(module);
                module.Server = this;
                module.Initialize(this);
            }
            OnServerStartedEvent?.Invoke();
        }

        public virtual void StopServer()
        {
            if (!IsRunning) return;
            IsRunning = false;
            // Stopping releases only the table entry, and only when this server holds it or the
            // holder has been destroyed; there is no socket to close.
            MstLoop.Unlisten(serverPort, this);
            foreach (var peer in _peers.Values.ToArray()) peer.Disconnect("Server stopped");
            OnServerStoppedEvent?.Invoke();
        }

        public IPeer GetPeer(int peerId) => _peers.TryGetValue(peerId, out var peer) ? peer : null;
        public T GetModule<T>() where T : BaseServerModule => _modules.OfType<T>().FirstOrDefault();

        public void RegisterMessageHandler(IPacketHandler handler) => _handlers[handler.OpCode] = handler;

        public IPacketHandler RegisterMessageHandler(ushort opCode, Action<IIncomingMessage> handler)
        {
            var packetHandler = new PacketHandler(opCode, handler);
            RegisterMessageHandler(packetHandler);
            return packetHandler;
        }

        internal int NextPeerId() => ++_nextPeerId;

        // A client in another build of the host process connects: its peer here talks to it over links.
        internal (int, Action<int, ushort, byte[], int, int>) AcceptRemote(Action<int, ushort, byte[], int, int> link)
        {
            var remote = new Peer(NextPeerId()) { Remote = link };
            remote.Open();
            MstLoop.Post(() => Accept(remote));
            return (remote.Id, remote.Inbound);
        }

        internal void Accept(Peer peer)
        {
            peer.FindHandler = opCode => _handlers.TryGetValue(opCode, out var handler) ? handler : null;
            peer.OnPeerDisconnectedEvent += p =>
            {
                _peers.Remove(p.Id);
                OnPeerDisconnectedEvent?.Invoke(p);
            };
            _peers[peer.Id] = peer;
            Debug.Log($"[{GetType().Name}] Peer {peer.Id} connected; peers: {_peers.Count}");
            OnPeerConnectedEvent?.Invoke(peer);
        }
    }

    public class MasterServerBehaviour : ServerBehaviour
    {
        public static event Action<MasterServerBehaviour> OnMasterStartedEvent;
        public static event Action<MasterServerBehaviour> OnMasterStoppedEvent;

        protected virtual void Awake()
        {
            if (Mst.Args.IsProvided(Mst.Args.Names.MasterPort)) serverPort = Mst.Args.MasterPort;
        }

        public override void StartServer(int port)
        {
            if (IsRunning) return;
            base.StartServer(port);
            if (IsRunning) OnMasterStartedEvent?.Invoke(this);
        }

        public override void StopServer()
        {
            if (!IsRunning) return;
            base.StopServer();
            OnMasterStoppedEvent?.Invoke(this);
        }
    }

    // A module on the server's GameObject or its children; initialised when the server starts.
    public class BaseServerModule : MonoBehaviour
    {
        public ServerBehaviour Server { get; internal set; }
        public virtual void Initialize(ServerBehaviour server) { }
    }

    // Connects Mst.Connection to the master at ServerIp:ServerPort (the -mstMasterIp/-mstMasterPort args win), retrying.
    public class ClientToMasterConnector : MonoBehaviour
    {
        [SerializeField] protected string serverIp = "127.0.0.1";
        [SerializeField] protected int serverPort = 5000;
        [SerializeField] protected bool connectOnStart = true;
        [SerializeField] protected int maxAttemptsToConnect = 5;
        [SerializeField] protected float retryDelay = 1f;
        private int _process;

        public UnityEvent OnConnectionOpenEvent = new UnityEvent();
        public UnityEvent OnConnectionCloseEvent = new UnityEvent();
        public UnityEvent OnConnectionFailedEvent = new UnityEvent();
        public event Action OnFirstConnectionFailed;

        public static ClientToMasterConnector Instance { get; private set; }
        public IClientSocket Connection { get; private set; }
        public string ServerIp => serverIp;
        public int ServerPort => serverPort;

        protected virtual void Awake()
        {
            if (Instance == null) Instance = this;
            if (Mst.Args.IsProvided(Mst.Args.Names.MasterIp)) serverIp = Mst.Args.MasterIp;
            if (Mst.Args.IsProvided(Mst.Args.Names.MasterPort)) serverPort = Mst.Args.MasterPort;
            Connection = Mst.Connection;
            Connection.OnConnectionOpenEvent += RaiseOpen;
            Connection.OnConnectionCloseEvent += RaiseClose;
        }

        protected virtual void Start()
        {
            if (connectOnStart) StartConnection();
        }

        protected virtual void OnDestroy()
        {
            if (Instance == this) Instance = null;
            _process++;
            Connection.OnConnectionOpenEvent -= RaiseOpen;
            Connection.OnConnectionCloseEvent -= RaiseClose;
        }

        private void RaiseOpen() => OnConnectionOpenEvent.Invoke();
        private void RaiseClose() => OnConnectionCloseEvent.Invoke();

        public void SetIpAddress(string ip) => serverIp = ip;
        public void SetPort(int port) => serverPort = port;

        public void StartConnection() => StartConnection(serverIp, serverPort, maxAttemptsToConnect);
        public void StartConnection(string ip, int port) => StartConnection(ip, port, maxAttemptsToConnect);

        public void StartConnection(string ip, int port, int numberOfAttempts)
        {
            serverIp = ip;
            serverPort = port;
            if (Connection.IsConnected) return;
            StartCoroutine(Connecting(++_process, numberOfAttempts));
        }

        private IEnumerator Connecting(int process, int attempts)
        {
            for (int attempt = 1; ; attempt++)
            {
                Connection.Connect(serverIp, serverPort);
                while (Connection.IsConnecting) yield return null;
                if (process != _process || Connection.IsConnected) yield break;
                if (attempt == 1) OnFirstConnectionFailed?.Invoke();
                if (process != _process) yield break;
                if (attempt >= attempts) break;
                yield return new WaitForSeconds(retryDelay);
                if (process != _process) yield break;
            }
            OnConnectionFailedEvent.Invoke();
        }

        public void StopConnectionProcess()
        {
            _process++;
            Connection.Close();
        }

        public void Disconnect() => StopConnectionProcess();

        public void Reconnect()
        {
            StopConnectionProcess();
            StartConnection();
        }
    }
}
