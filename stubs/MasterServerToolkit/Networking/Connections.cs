// Stand-in for MasterServerToolkit.Networking (MasterServerToolkit): in-process peers, client connections, timers.
// A message is posted as bytes and handled on the next engine frame (EngineHost.OnFrame); so are a response and a close, in order.
using System;
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Utils;
using UnityEngine;

namespace MasterServerToolkit.Networking
{
    public interface IPeer : IMsgDispatcher
    {
        int Id { get; }
        bool IsConnected { get; }
        string XsollaId { get; set; }
        string Nickname { get; set; }
        string LastLogin { get; set; }
        int CurPartyId { get; set; }
        event Action<IPeer> NicknameChangedEvent;
        event Action<IPeer> OnPeerDisconnectedEvent;
        void Disconnect(string reason);
        object GetProperty(int id);
        void SetProperty(int id, object data);
    }

    // One end of an in-process link; its twin is the other end.
    public class Peer : IPeer
    {
        public const float ResponseTimeout = 10f;
        private readonly Dictionary<int, object> _properties = new Dictionary<int, object>();
        private readonly Dictionary<int, ResponseCallback> _callbacks = new Dictionary<int, ResponseCallback>();
        private int _nextAckId;
        private string _nickname;
        internal Peer Twin;
        internal Func<ushort, IPacketHandler> FindHandler;
        // To the other end in another build (process) of this host: kind 0 message, 1 response, 2 close; the other end's Inbound.
        internal Action<int, ushort, byte[], int, int> Remote;

        public Peer(int id) { Id = id; }

        public int Id { get; }
        public bool IsConnected { get; private set; }
        public string XsollaId { get; set; }
        public string LastLogin { get; set; }
        public int CurPartyId { get; set; } = -1;
        public event Action<IPeer> NicknameChangedEvent;
        public event Action<IPeer> OnPeerDisconnectedEvent;

        public string Nickname
        {
            get => _nickname;
            set
            {
                if (_nickname == value) return;
                _nickname = value;
                NicknameChangedEvent?.Invoke(this);
            }
        }

        public object GetProperty(int id) => _properties.TryGetValue(id, out var value) ? value : null;
        public void SetProperty(int id, object data) => _properties[id] = data;

        internal static void Link(Peer a, Peer b)
        {
            a.Twin = b;
            b.Twin = a;
            a.IsConnected = b.IsConnected = true;
        }

        public void SendMessage(IOutgoingMessage message, ResponseCallback responseCallback)
        {
            int? ackId = null;
            if (responseCallback != null)
            {
                int id;
                lock (_callbacks)
                {
                    id = ++_nextAckId;
                    _callbacks[id] = responseCallback;
                }
                ackId = id;
                MstTimer.WaitForSeconds(ResponseTimeout, () => Answer(id, message.OpCode, new byte[0], ResponseStatus.Timeout));
            }
            if (!IsConnected)
            {
                if (ackId.HasValue) MstLoop.Post(() => Answer(ackId.Value, message.OpCode, new byte[0], ResponseStatus.NotConnected));
                return;
            }
            var data = (byte[])message.Data.Clone();
            // Where MasterServerToolkit writes the message to a network socket, this stub hands
            // the copied bytes either to the twin peer in this process or, through Remote, to a
            // peer in another build of this host.
            if (Remote != null)
            {
                Remote(0, message.OpCode, data, ackId ?? -1, (int)message.Status);
                return;
            }
            var twin = Twin;
            MstLoop.Post(() => twin.Receive(message.OpCode, data, ackId, message.Status));
        }

        private void Receive(ushort opCode, byte[] data, int? ackId, ResponseStatus status)
        {
            if (!IsConnected) return;
            var message = new IncomingMessage(opCode, 0, data, DeliveryMethod.Reliable, this) { AckRequestId = ackId, Status = status };
            var handler = FindHandler?.Invoke(opCode);
            if (handler == null)
            {
                message.Respond(ResponseStatus.NotHandled);
                return;
            }
            try
            {
                handler.Handle(message);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
                message.Respond(ResponseStatus.Error);
            }
        }

        internal void SendResponse(ushort opCode, int ackId, byte[] data, ResponseStatus status)
        {
            if (!IsConnected) return;
            var copy = (byte[])(data ?? new byte[0]).Clone();
            if (Remote != null)
            {
                Remote(1, opCode, copy, ackId, (int)status);
                return;
            }
            var twin = Twin;
            MstLoop.Post(() => twin.Answer(ackId, opCode, copy, status));
        }

        private void Answer(int ackId, ushort opCode, byte[] data, ResponseStatus status)
        {
            ResponseCallback callback;
            lock (_callbacks)
            {
                if (!_callbacks.Remove(ackId, out callback)) return;
            }
            callback(status, new IncomingMessage(opCode, 0, data, DeliveryMethod.Reliable, this) { Status = status });
        }

        internal void Open() => IsConnected = true;

        // What the other end's Remote delivers here, handled on this build's next frame.
        internal void Inbound(int kind, ushort opCode, byte[] data, int ackId, int status) => MstLoop.Post(() =>
        {
            if (kind == 0) Receive(opCode, data, ackId < 0 ? (int?)null : ackId, (ResponseStatus)status);
            else if (kind == 1) Answer(ackId, opCode, data, (ResponseStatus)status);
            else if (IsConnected)
            {
                IsConnected = false;
                Closed();
            }
        });

        public void Disconnect(string reason)
        {
            if (!IsConnected) return;
            IsConnected = false;
            Closed();
            // The other end closes after what was sent before it, on its next poll.
            (Remote ?? Twin.Inbound)(2, 0, null, 0, 0);
        }

        private void Closed()
        {
            int[] pending;
            lock (_callbacks) pending = new List<int>(_callbacks.Keys).ToArray();
            foreach (var id in pending)
            {
                // A callback that throws is logged, as MST does; the link still closes.
                try { Answer(id, 0, new byte[0], ResponseStatus.NotConnected); }
                catch (Exception e) { Debug.LogException(e); }
            }
            OnPeerDisconnectedEvent?.Invoke(this);
        }

        public override string ToString() => $"Peer {Id}";
    }

    public enum ConnectionStatus { None, Connecting, Connected, Disconnected }

    public interface IClientSocket : IMsgDispatcher
    {
        ConnectionStatus Status { get; }
        bool IsConnected { get; }
        bool IsConnecting { get; }
        string ConnectionIp { get; }
        int ConnectionPort { get; }
        IPeer Peer { get; }
        event Action OnConnectionOpenEvent;
        event Action OnConnectionCloseEvent;
        event Action<ConnectionStatus> OnStatusChangedEvent;
        IClientSocket Connect(string ip, int port);
        void Close();
        void RegisterMessageHandler(IPacketHandler handler);
        IPacketHandler RegisterMessageHandler(ushort opCode, Action<IIncomingMessage> handler);
        void RemoveMessageHandler(IPacketHandler handler);
    }

    // Client end: Connect(ip, port) reaches the ServerBehaviour listening on that port in this process (the ip is kept, not routed).
    public class ClientSocket : IClientSocket
    {
        private readonly Dictionary<ushort, IPacketHandler> _handlers = new Dictionary<ushort, IPacketHandler>();
        private Peer _peer = new Peer(-1);
        private int _attempt;

        public ConnectionStatus Status { get; private set; }
        public bool IsConnected => Status == ConnectionStatus.Connected;
        public bool IsConnecting => Status == ConnectionStatus.Connecting;
        public string ConnectionIp { get; private set; }
        public int ConnectionPort { get; private set; }
        public IPeer Peer => _peer;
        public event Action OnConnectionOpenEvent;
        public event Action OnConnectionCloseEvent;
        public event Action<ConnectionStatus> OnStatusChangedEvent;

        private void SetStatus(ConnectionStatus status)
        {
            if (Status == status) return;
            Status = status;
            OnStatusChangedEvent?.Invoke(status);
        }

        public IClientSocket Connect(string ip, int port)
        {
            Close();
            ConnectionIp = ip;
            ConnectionPort = port;
            int attempt = ++_attempt;
            SetStatus(ConnectionStatus.Connecting);
            MstLoop.Post(() =>
            {
                if (attempt != _attempt || !IsConnecting) return;
                // Unlike MasterServerToolkit's client socket, which opens a network connection to
                // the address, this stub looks the port up in this process's table first and then
                // in the table shared by other builds of the host. If neither has it, the status
                // goes to Disconnected on the next frame and no open or close event is raised.
                var server = MstLoop.Listening(port);
                var accept = server == null ? MstLoop.ListeningElsewhere(port) : null;
                if (server == null && accept == null)
                {
                    SetStatus(ConnectionStatus.Disconnected);
                    return;
                }
                Peer local = null;
                if (server == null)
                {
                    var (id, link) = accept((k, o, d, a, s) => local.Inbound(k, o, d, a, s));
                    local = new Peer(id) { FindHandler = Find, Remote = link };
                    local.Open();
                }
                else local = new Peer(server.NextPeerId()) { FindHandler = Find };
                local.OnPeerDisconnectedEvent += OnPeerClosed;
                _peer = local;
                if (server != null)
                {
                    var remote = new Peer(local.Id);
                    Networking.Peer.Link(local, remote);
                    server.Accept(remote);
                }
                SetStatus(ConnectionStatus.Connected);
                OnConnectionOpenEvent?.Invoke();
            });
            return this;
        }

        private IPacketHandler Find(ushort opCode) => _handlers.TryGetValue(opCode, out var handler) ? handler : null;

        private void OnPeerClosed(IPeer peer)
        {
            if (peer != _peer) return;
            SetStatus(ConnectionStatus.Disconnected);
            OnConnectionCloseEvent?.Invoke();
        }

        public void Close()
        {
            _attempt++;
            if (IsConnected) _peer.Disconnect("Closed by client");
            else if (IsConnecting) SetStatus(ConnectionStatus.Disconnected);
        }

        public void SendMessage(IOutgoingMessage message, ResponseCallback responseCallback) => _peer.SendMessage(message, responseCallback);

        public void RegisterMessageHandler(IPacketHandler handler) => _handlers[handler.OpCode] = handler;

        public IPacketHandler RegisterMessageHandler(ushort opCode, Action<IIncomingMessage> handler)
        {
            var packetHandler = new PacketHandler(opCode, handler);
            RegisterMessageHandler(packetHandler);
            return packetHandler;
        }

        public void RemoveMessageHandler(IPacketHandler handler)
        {
            if (_handlers.TryGetValue(handler.OpCode, out var current) && current == handler) _handlers.Remove(handler.OpCode);
        }
    }

    // The frame pump: posted deliveries, timers and the in-process port table; cleared by EngineHost.Reset.
    internal static class MstLoop
    {
        private static readonly List<Action> _queue = new List<Action>();
        private static readonly List<(float at, Action action)> _timers = new List<(float, Action)>();
        private static readonly Dictionary<int, ServerBehaviour> _ports = new Dictionary<int, ServerBehaviour>();
        // Ports listened on by the other builds (AssemblyLoadContexts) of one host process; only framework types cross.
        private static Dictionary<int, Func<Action<int, ushort, byte[], int, int>, (int, Action<int, ushort, byte[], int, int>)>> Shared
        {
            get
            {
                lock (AppDomain.CurrentDomain)
                {
                    if (!(AppDomain.CurrentDomain.GetData("mst.ports") is Dictionary<int, Func<Action<int, ushort, byte[], int, int>, (int, Action<int, ushort, byte[], int, int>)>> d))
                        AppDomain.CurrentDomain.SetData("mst.ports", d = new Dictionary<int, Func<Action<int, ushort, byte[], int, int>, (int, Action<int, ushort, byte[], int, int>)>>());
                    return d;
                }
            }
        }

        static MstLoop()
        {
            EngineHost.OnFrame += Pump;
            EngineHost.OnReset += OnReset;
        }

        public static void Init() { }

        private static void OnReset()
        {
            lock (_queue)
            {
                _queue.Clear();
                _timers.Clear();
            }
            foreach (var port in _ports.Keys) Shared.Remove(port);
            _ports.Clear();
            Mst.Reset();
            EngineHost.OnFrame += Pump;
        }

        public static void Post(Action action)
        {
            lock (_queue) _queue.Add(action);
        }

        public static void After(float seconds, Action action)
        {
            lock (_queue) _timers.Add((Time.time + seconds, action));
        }

        public static ServerBehaviour Listening(int port) => _ports.TryGetValue(port, out var server) && server != null ? server : null;
        public static bool Listen(int port, ServerBehaviour server)
        {
            if (Shared.ContainsKey(port) && !_ports.ContainsKey(port) || !_ports.TryAdd(port, server)) return false;
            Shared[port] = server.AcceptRemote;
            return true;
        }
        public static Func<Action<int, ushort, byte[], int, int>, (int, Action<int, ushort, byte[], int, int>)> ListeningElsewhere(int port) =>
            Shared.TryGetValue(port, out var accept) ? accept : null;
        public static void Unlisten(int port, ServerBehaviour server)
        {
            if (_ports.TryGetValue(port, out var s) && (s == server || s == null))
            {
                _ports.Remove(port);
                Shared.Remove(port);
            }
        }

        private static void Pump()
        {
            List<Action> batch;
            lock (_queue)
            {
                batch = new List<Action>(_queue);
                _queue.Clear();
                var now = Time.time;
                foreach (var timer in _timers.FindAll(t => t.at <= now)) batch.Add(timer.action);
                _timers.RemoveAll(t => t.at <= now);
            }
            foreach (var action in batch) action();
        }
    }

    public interface IUpdatable
    {
        void Update(float deltaTime);
    }

    public class MstUpdateRunner : DynamicSingletonBehaviour<MstUpdateRunner>
    {
        private readonly List<IUpdatable> _updatables = new List<IUpdatable>();

        public void Add(IUpdatable updatable)
        {
            if (!_updatables.Contains(updatable)) _updatables.Add(updatable);
        }

        public void Remove(IUpdatable updatable) => _updatables.Remove(updatable);

        private void Update()
        {
            foreach (var updatable in _updatables.ToArray()) updatable.Update(Time.deltaTime);
        }
    }

    public static class MstTimer
    {
        public static void WaitForSeconds(float seconds, Action callback) => MstLoop.After(seconds, callback);

        // In process there is no network between the two ends: the round trip is 0 ms.
        public static void WaitPing(string address, Action<int> callback) => MstLoop.Post(() => callback(0));
    }
}
