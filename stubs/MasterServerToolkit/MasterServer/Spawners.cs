// Stand-in for MasterServerToolkit.MasterServer (MasterServerToolkit): spawners, spawn tasks and the spawned process's registration.
using System;
using System.Collections.Generic;
using System.Linq;
using MasterServerToolkit.Networking;
using UnityEngine;

namespace MasterServerToolkit.MasterServer
{
    public class RegisteredSpawner
    {
        public RegisteredSpawner(int spawnerId, IPeer peer, string region, int maxProcesses)
        {
            SpawnerId = spawnerId;
            Peer = peer;
            Region = region;
            MaxProcesses = maxProcesses;
        }

        public int SpawnerId { get; }
        public IPeer Peer { get; }
        public string Region { get; }
        public int MaxProcesses { get; }
    }

    // Master side: the spawners table and the spawn tasks handed to them.
    public class SpawnersModule : BaseServerModule
    {
        private class SpawnTask
        {
            public int Id;
            public string Code;
            public MstProperties Options;
            public RegisteredSpawner Spawner;
            public IPeer Process;
        }

        private readonly List<RegisteredSpawner> _spawners = new List<RegisteredSpawner>();
        private readonly Dictionary<int, SpawnTask> _tasks = new Dictionary<int, SpawnTask>();
        private int _nextSpawnerId, _nextTaskId;

        // Raised with the client's spawn request when no spawner can take it; the handler must respond.
        public event Action<IIncomingMessage> OnLocalServersLimitReached;

        public List<RegisteredSpawner> GetSpawners() => _spawners.ToList();
        public int RunningProcesses(RegisteredSpawner spawner) => _tasks.Values.Count(t => t.Spawner == spawner);

        public override void Initialize(ServerBehaviour server)
        {
            server.RegisterMessageHandler(MstOpCodes.RegisterSpawner, HandleRegisterSpawner);
            server.RegisterMessageHandler(MstOpCodes.ClientsSpawnRequest, HandleSpawnRequest);
            server.RegisterMessageHandler(MstOpCodes.RegisterSpawnedProcess, HandleRegisterSpawnedProcess);
            server.RegisterMessageHandler(MstOpCodes.CompleteSpawnProcess, HandleCompleteSpawnProcess);
            server.OnPeerDisconnectedEvent += peer =>
            {
                _spawners.RemoveAll(s => s.Peer == peer);
                foreach (var task in _tasks.Values.Where(t => t.Process == peer || t.Spawner.Peer == peer).ToArray()) _tasks.Remove(task.Id);
            };
        }

        private void HandleRegisterSpawner(IIncomingMessage message)
        {
            var options = MstProperties.FromBytes(message.AsBytes());
            var spawner = new RegisteredSpawner(++_nextSpawnerId, message.Peer, options.AsString("region"), options.AsInt("maxProcesses"));
            _spawners.Add(spawner);
            message.Respond(spawner.SpawnerId, ResponseStatus.Success);
        }

        private void HandleSpawnRequest(IIncomingMessage message)
        {
            var options = MstProperties.FromBytes(message.AsBytes());
            var region = options.AsString(Mst.Args.Names.RoomRegion);
            var spawner = _spawners.FirstOrDefault(s => (region.Length == 0 || s.Region.Length == 0 || s.Region == region) && RunningProcesses(s) < s.MaxProcesses);
            if (spawner == null)
            {
                if (OnLocalServersLimitReached != null) OnLocalServersLimitReached(message);
                else message.Respond("No spawner can take the request", ResponseStatus.Failed);
                return;
            }
            options.Set("mst.userId", message.Peer.Id);
            var task = new SpawnTask { Id = ++_nextTaskId, Code = Guid.NewGuid().ToString("N"), Options = options, Spawner = spawner };
            _tasks[task.Id] = task;
            var data = Wire.Pack(w =>
            {
                w.Write(task.Id);
                w.Write(task.Code);
                w.Write(options.ToDictionary());
            });
            spawner.Peer.SendMessage(MstOpCodes.SpawnProcessRequest, data, (status, response) =>
            {
                if (status != ResponseStatus.Success) _tasks.Remove(task.Id);
            });
            message.Respond(task.Id, ResponseStatus.Success);
        }

        private void HandleRegisterSpawnedProcess(IIncomingMessage message)
        {
            var reader = Wire.Read(message.AsBytes());
            if (!_tasks.TryGetValue(reader.ReadInt32(), out var task) || task.Code != reader.ReadString() || task.Process != null)
            {
                message.Respond("Unknown spawn task", ResponseStatus.Failed);
                return;
            }
            task.Process = message.Peer;
            message.Respond(task.Options.ToBytes(), ResponseStatus.Success);
        }

        private void HandleCompleteSpawnProcess(IIncomingMessage message)
        {
            var ok = _tasks.TryGetValue(Wire.Read(message.AsBytes()).ReadInt32(), out var task) && task.Process == message.Peer;
            message.Respond(ok ? ResponseStatus.Success : ResponseStatus.Failed);
        }
    }

    // Spawner process: registers with the master over Mst.Connection and passes each spawn request to the host,
    // which starts the room with the given command-line arguments (OnSpawnProcessRequestEvent).
    public class SpawnerBehaviour : MonoBehaviour
    {
        [SerializeField] protected string region = string.Empty;
        [SerializeField] protected int maxProcesses = 5;
        [SerializeField] protected string machineIp = "127.0.0.1";
        private IClientSocket _connection;
        private IPacketHandler _handler;

        public int SpawnerId { get; private set; } = -1;
        public event Action<MstProperties> OnSpawnProcessRequestEvent;

        protected virtual void Start()
        {
            _connection = Mst.Connection;
            _handler = _connection.RegisterMessageHandler(MstOpCodes.SpawnProcessRequest, HandleSpawnRequest);
            _connection.OnConnectionOpenEvent += Register;
            if (_connection.IsConnected) Register();
        }

        protected virtual void OnDestroy()
        {
            if (_connection == null) return;
            _connection.OnConnectionOpenEvent -= Register;
            _connection.RemoveMessageHandler(_handler);
        }

        private void Register()
        {
            var options = new MstProperties();
            options.Set("region", region);
            options.Set("maxProcesses", maxProcesses);
            _connection.SendMessage(MstOpCodes.RegisterSpawner, options.ToBytes(), (status, response) =>
                SpawnerId = status == ResponseStatus.Success ? response.AsInt() : -1);
        }

        private void HandleSpawnRequest(IIncomingMessage message)
        {
            var reader = Wire.Read(message.AsBytes());
            var names = Mst.Args.Names;
            var args = new MstProperties();
            args.Set(names.SpawnTaskId, reader.ReadInt32());
            args.Set(names.SpawnTaskUniqueCode, reader.ReadString());
            args.Set(names.MasterIp, _connection.ConnectionIp);
            args.Set(names.MasterPort, _connection.ConnectionPort);
            args.Set(names.RoomIp, machineIp);
            // Unlike MST's spawner, which launches the room executable itself, this stub starts
            // nothing: a request fails unless a handler is subscribed to
            // OnSpawnProcessRequestEvent, and that handler gets only these five arguments, not the
            // options the master packed after the code.
            if (OnSpawnProcessRequestEvent == null)
            {
                message.Respond("Nothing starts processes here", ResponseStatus.Failed);
                return;
            }
            OnSpawnProcessRequestEvent(args);
            message.Respond(ResponseStatus.Success);
        }
    }

    public class SpawnRequestController
    {
        public SpawnRequestController(int spawnTaskId, IClientSocket connection, MstProperties options)
        {
            SpawnTaskId = spawnTaskId;
            Connection = connection;
            Options = options;
        }

        public int SpawnTaskId { get; }
        public IClientSocket Connection { get; }
        public MstProperties Options { get; }
    }

    public class SpawnTaskController
    {
        public SpawnTaskController(int spawnTaskId, MstProperties options, IClientSocket connection)
        {
            SpawnTaskId = spawnTaskId;
            Options = options;
            Connection = connection;
        }

        public int SpawnTaskId { get; }
        public MstProperties Options { get; }
        public IClientSocket Connection { get; }

        public void FinalizeTask(MstProperties finalizationData, Action callback)
        {
            var data = Wire.Pack(w =>
            {
                w.Write(SpawnTaskId);
                w.Write(finalizationData.ToDictionary());
            });
            Connection.SendMessage(MstOpCodes.CompleteSpawnProcess, data, (status, response) => callback?.Invoke());
        }
    }

    public class MstSpawnersClient
    {
        public void RequestSpawn(MstProperties options, string region, Action<SpawnRequestController, string> callback)
        {
            var connection = Mst.Connection;
            if (!connection.IsConnected)
            {
                callback?.Invoke(null, "Not connected");
                return;
            }
            var data = new MstProperties(options);
            data.Set(Mst.Args.Names.RoomRegion, region ?? string.Empty);
            connection.SendMessage(MstOpCodes.ClientsSpawnRequest, data.ToBytes(), (status, response) =>
            {
                if (status == ResponseStatus.Success) callback?.Invoke(new SpawnRequestController(response.AsInt(), connection, options), null);
                else callback?.Invoke(null, response.AsString(status.ToString()));
            });
        }
    }

    public class MstSpawnersServer
    {
        public bool IsSpawnedProccess => Mst.Args.IsProvided(Mst.Args.Names.SpawnTaskId);

        public void RegisterSpawnedProcess(int spawnTaskId, string code, Action<SpawnTaskController, string> callback)
        {
            var connection = Mst.Connection;
            if (!connection.IsConnected)
            {
                callback(null, "Not connected");
                return;
            }
            var data = Wire.Pack(w =>
            {
                w.Write(spawnTaskId);
                w.Write(code);
            });
            connection.SendMessage(MstOpCodes.RegisterSpawnedProcess, data, (status, response) =>
            {
                if (status == ResponseStatus.Success) callback(new SpawnTaskController(spawnTaskId, MstProperties.FromBytes(response.AsBytes()), connection), null);
                else callback(null, response.AsString(status.ToString()));
            });
        }
    }
}
