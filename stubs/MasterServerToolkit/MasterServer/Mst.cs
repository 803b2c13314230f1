// Stand-in for MasterServerToolkit.MasterServer (MasterServerToolkit): the Mst facade, command-line args, events, op codes, MstProperties.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MasterServerToolkit.Networking;

namespace MasterServerToolkit.MasterServer
{
    // Host-facing: Mst.Args.Set/ParseArgs set arguments; Mst.Client.Connection may be replaced; EngineHost.Reset renews all of it.
    public static class Mst
    {
        static Mst() => MstLoop.Init();

        public static MstClient Client { get; private set; } = new MstClient();
        public static MstServer Server { get; private set; } = new MstServer();
        public static MstArgs Args { get; private set; } = new MstArgs();
        public static MstEvents Events { get; private set; } = new MstEvents();
        public static IClientSocket Connection => Client.Connection;

        internal static void Reset()
        {
            Client = new MstClient();
            Server = new MstServer();
            Args = new MstArgs();
            Events = new MstEvents();
        }
    }

    public class MstClient
    {
        public IClientSocket Connection { get; set; } = new ClientSocket();
        public MstMatchmakerClient Matchmaker { get; } = new MstMatchmakerClient();
        public MstSpawnersClient Spawners { get; } = new MstSpawnersClient();
    }

    public class MstServer
    {
        public MstRoomsServer Rooms { get; } = new MstRoomsServer();
        public MstSpawnersServer Spawners { get; } = new MstSpawnersServer();
    }

    public struct MstOpCodes
    {
        public const ushort JoinRoomRequest = 60001, RefreshProcessesMsg = 60002, RemoteCreateRoomForClient = 60003,
            RemoteDestroyRoomForClient = 60004, UpdateRoom = 60005, RegisterRoomRequest = 60010, SaveRoomOptions = 60011,
            FindGamesRequest = 60012, RegisterSpawner = 60020, ClientsSpawnRequest = 60021, SpawnProcessRequest = 60022,
            RegisterSpawnedProcess = 60023, CompleteSpawnProcess = 60024;
    }

    public class MstMessageType
    {
        public const ushort GenerateJoinCode = 60030;
    }

    public class MstArgNames
    {
        public readonly string MasterIp = "-mstMasterIp", MasterPort = "-mstMasterPort", RoomName = "-mstRoomName",
            RoomIp = "-mstRoomIp", RoomPort = "-mstRoomPort", RoomMode = "-mstRoomMode", RoomIsPrivate = "-mstRoomIsPrivate",
            RoomIsRanked = "-mstRoomIsRanked", RoomIsNewbie = "-mstRoomIsNewbie", RoomRankGroup = "-mstRoomRankGroup",
            RoomPersistent = "-mstRoomPersistent", RoomReloadsLimit = "-mstRoomReloadsLimit", RoomInactiveTimeout = "-mstRoomInactiveTimeout",
            RoomTargetVersion = "-mstRoomTargetVersion", RoomRegion = "-mstRoomRegion", MultiplayRoom = "-mstMultiplayRoom",
            UseMultiplayOnRoomLimit = "-mstUseMultiplayOnRoomLimit", UseOldSpawnSystem = "-mstUseOldSpawnSystem",
            UseDevMode = "-mstUseDevMode", VersionOverride = "-mstVersionOverride", ValidateVersion = "-mstValidateVersion",
            SpawnTaskId = "-mstSpawnTaskId", SpawnTaskUniqueCode = "-mstSpawnTaskUniqueCode", Region = "-mstRegion",
            LogFilesLimit = "-mstLogFilesLimit";
    }

    // Command-line arguments: "-name value" pairs, or a lone "-name" flag.
    public class MstArgs
    {
        private readonly Dictionary<string, string> _args = new Dictionary<string, string>();

        public MstArgs() => ParseArgs(Environment.GetCommandLineArgs());

        public MstArgNames Names { get; } = new MstArgNames();

        public void ParseArgs(string[] args)
        {
            static bool IsName(string a) => a.Length > 1 && a[0] == '-' && !char.IsDigit(a[1]) && a[1] != '.';
            for (int i = 0; i < args.Length; i++)
                if (IsName(args[i])) _args[args[i]] = i + 1 < args.Length && !IsName(args[i + 1]) ? args[++i] : string.Empty;
        }

        public void Set(string name, object value) => _args[name] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        public bool IsProvided(string name) => _args.ContainsKey(name);
        public string AsString(string name, string defaultValue = "") => _args.TryGetValue(name, out var v) ? v : defaultValue;
        public int AsInt(string name, int defaultValue = 0) => int.TryParse(AsString(name, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
        public float AsFloat(string name, float defaultValue = 0f) => float.TryParse(AsString(name, null), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
        public bool AsBool(string name, bool defaultValue = false) => _args.TryGetValue(name, out var v) ? v.Length == 0 || (bool.TryParse(v, out var b) ? b : defaultValue) : defaultValue;

        public string MasterIp => AsString(Names.MasterIp, "127.0.0.1");
        public int MasterPort => AsInt(Names.MasterPort, 5000);
        public string RoomName => AsString(Names.RoomName);
        public string RoomIp => AsString(Names.RoomIp, "127.0.0.1");
        public int RoomPort => AsInt(Names.RoomPort, 7777);
        public string RoomMode => AsString(Names.RoomMode);
        public bool RoomIsPrivate => AsBool(Names.RoomIsPrivate);
        public bool RoomIsRanked => AsBool(Names.RoomIsRanked);
        public bool RoomIsNewbie => AsBool(Names.RoomIsNewbie);
        public string RoomRankGroup => AsString(Names.RoomRankGroup);
        public bool RoomPersistent => AsBool(Names.RoomPersistent);
        public int RoomReloadsLimit => AsInt(Names.RoomReloadsLimit, -1);
        public float RoomInactiveTimeout => AsFloat(Names.RoomInactiveTimeout, 240f);
        public string RoomTargetVersion { get => AsString(Names.RoomTargetVersion); set => Set(Names.RoomTargetVersion, value); }
        public bool MultiplayRoom => AsBool(Names.MultiplayRoom);
        public bool UseMultiplayOnRoomLimit => AsBool(Names.UseMultiplayOnRoomLimit);
        public bool UseOldSpawnSystem => AsBool(Names.UseOldSpawnSystem);
        public bool UseDevMode => AsBool(Names.UseDevMode);
        public int VersionOverride => AsInt(Names.VersionOverride, -1);
        public bool ValidateVersion => AsBool(Names.ValidateVersion);
        public int SpawnTaskId => AsInt(Names.SpawnTaskId, -1);
        public string SpawnTaskUniqueCode => AsString(Names.SpawnTaskUniqueCode);
        public string Region => AsString(Names.Region);
        public int LogFilesLimit => AsInt(Names.LogFilesLimit, 10);
    }

    public class EventMessage
    {
        public EventMessage(object data = null) { Data = data; }
        public object Data { get; }
    }

    public struct MstEventKeys
    {
        public const string showGamesListView = "games.showGamesListView", hideGamesListView = "games.hideGamesListView";
    }

    // Named events; a listener whose owner object was destroyed is dropped.
    public class MstEvents
    {
        private readonly Dictionary<string, List<Action<EventMessage>>> _listeners = new Dictionary<string, List<Action<EventMessage>>>();

        public void AddEventListener(string eventName, Action<EventMessage> handler, bool unsubscribeOnDestroy = true)
        {
            if (!_listeners.TryGetValue(eventName, out var list)) _listeners[eventName] = list = new List<Action<EventMessage>>();
            list.Add(handler);
        }

        public void Invoke(string eventName, object data = null)
        {
            if (!_listeners.TryGetValue(eventName, out var list)) return;
            list.RemoveAll(h => h.Target is UnityEngine.Object o && o == null);
            foreach (var handler in list.ToArray()) handler(new EventMessage(data));
        }
    }

    public class MstProperties
    {
        private readonly Dictionary<string, string> _properties;

        public MstProperties() { _properties = new Dictionary<string, string>(); }
        public MstProperties(Dictionary<string, string> properties) { _properties = new Dictionary<string, string>(properties ?? new Dictionary<string, string>()); }
        public MstProperties(MstProperties properties) : this(properties?._properties) { }

        public int Count => _properties.Count;
        public bool Has(string key) => _properties.ContainsKey(key);
        public void Add(string key) => Set(key, string.Empty);
        public void Add(string key, object value) => Set(key, value);
        public void Set(string key, object value) => _properties[key] = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        public bool Remove(string key) => _properties.Remove(key);

        public void Append(MstProperties properties)
        {
            foreach (var pair in properties._properties) _properties[pair.Key] = pair.Value;
        }

        public string AsString(string key, string defaultValue = "") => _properties.TryGetValue(key, out var v) ? v : defaultValue;
        public int AsInt(string key, int defaultValue = 0) => int.TryParse(AsString(key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
        public short AsShort(string key, short defaultValue = 0) => short.TryParse(AsString(key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
        public byte AsByte(string key, byte defaultValue = 0) => byte.TryParse(AsString(key, null), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
        public float AsFloat(string key, float defaultValue = 0f) => float.TryParse(AsString(key, null), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : defaultValue;
        public bool AsBool(string key, bool defaultValue = false) => bool.TryParse(AsString(key, null), out var v) ? v : defaultValue;

        public Dictionary<string, string> ToDictionary() => new Dictionary<string, string>(_properties);
        public byte[] ToBytes() => Wire.Pack(w => w.Write(_properties));
        public static MstProperties FromBytes(byte[] data) => new MstProperties(Wire.Read(data).ReadDictionary());
        public string ToReadableString(string itemsSeparator = "; ", string kvSeparator = " : ") => string.Join(itemsSeparator, _properties.Select(p => p.Key + kvSeparator + p.Value));
        public override string ToString() => ToReadableString();
    }
}
