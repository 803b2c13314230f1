// Stand-in for MasterServerToolkit.MasterServer (MasterServerToolkit): room registration, room options and the matchmaker over the rooms table.
using System;
using System.Collections.Generic;
using System.Linq;
using MasterServerToolkit.Networking;

namespace MasterServerToolkit.MasterServer
{
    public class RoomOptions : SerializablePacket
    {
        public string Name = "Unnamed";
        public bool IsPublic = true;
        public int MaxConnections;
        public string Password = string.Empty;
        public string RoomIp = string.Empty;
        public int RoomPort = -1;
        public MstProperties CustomOptions = new MstProperties();

        public override void ToBinaryWriter(EndianBinaryWriter writer)
        {
            writer.Write(Name);
            writer.Write(IsPublic);
            writer.Write(MaxConnections);
            writer.Write(Password);
            writer.Write(RoomIp);
            writer.Write(RoomPort);
            writer.Write(CustomOptions.ToDictionary());
        }

        public override void FromBinaryReader(EndianBinaryReader reader)
        {
            Name = reader.ReadString();
            IsPublic = reader.ReadBoolean();
            MaxConnections = reader.ReadInt32();
            Password = reader.ReadString();
            RoomIp = reader.ReadString();
            RoomPort = reader.ReadInt32();
            CustomOptions = new MstProperties(reader.ReadDictionary());
        }

        public override string ToString() => $"Name: {Name}; Public: {IsPublic}; Max: {MaxConnections}; Address: {RoomIp}:{RoomPort}; {CustomOptions}";
    }

    public class GameInfoPacket : SerializablePacket
    {
        public int Id;
        public string Address = string.Empty;
        public string Name = string.Empty;
        public int MaxPlayers;
        public int OnlinePlayers;
        public bool IsPasswordProtected;
        public MstProperties Properties = new MstProperties();

        public override void ToBinaryWriter(EndianBinaryWriter writer)
        {
            writer.Write(Id);
            writer.Write(Address);
            writer.Write(Name);
            writer.Write(MaxPlayers);
            writer.Write(OnlinePlayers);
            writer.Write(IsPasswordProtected);
            writer.Write(Properties.ToDictionary());
        }

        public override void FromBinaryReader(EndianBinaryReader reader)
        {
            Id = reader.ReadInt32();
            Address = reader.ReadString();
            Name = reader.ReadString();
            MaxPlayers = reader.ReadInt32();
            OnlinePlayers = reader.ReadInt32();
            IsPasswordProtected = reader.ReadBoolean();
            Properties = new MstProperties(reader.ReadDictionary());
        }

        public override string ToString() => $"Id: {Id}; Name: {Name}; Address: {Address}; Players: {OnlinePlayers}/{MaxPlayers}; {Properties}";
    }

    public class RegisteredRoom
    {
        public RegisteredRoom(int roomId, IPeer peer, RoomOptions options)
        {
            RoomId = roomId;
            Peer = peer;
            Options = options;
        }

        public int RoomId { get; }
        public IPeer Peer { get; }
        public RoomOptions Options { get; private set; }
        public int OnlineCount { get; private set; }

        public void ChangeOptions(RoomOptions options) => Options = options;

        // Options a requester asked for (mst.roomName/IsPublic/MaxPlayers/Password and custom keys) applied to this room.
        public void InitNewRoomOptions(MstProperties options)
        {
            Options.CustomOptions.Append(options);
            Options.Name = options.AsString("mst.roomName", Options.Name);
            Options.IsPublic = options.AsBool("mst.roomIsPublic", Options.IsPublic);
            Options.MaxConnections = options.AsInt("mst.roomMaxPlayers", Options.MaxConnections);
            Options.Password = options.AsString("mst.roomPassword", Options.Password);
        }

        public void UpdateNgoPlayersCount(int count) => OnlineCount = count;

        public GameInfoPacket ToGameInfo() => new GameInfoPacket
        {
            Id = RoomId,
            Address = $"{Options.RoomIp}:{Options.RoomPort}",
            Name = Options.Name,
            MaxPlayers = Options.MaxConnections,
            OnlinePlayers = OnlineCount,
            IsPasswordProtected = !string.IsNullOrEmpty(Options.Password),
            Properties = new MstProperties(Options.CustomOptions)
        };
    }

    // Master side: the rooms table, and the matchmaker's search over it.
    public class RoomsModule : BaseServerModule
    {
        public const int RoomsPropertyKey = 26001;
        private readonly Dictionary<int, RegisteredRoom> _rooms = new Dictionary<int, RegisteredRoom>();
        private readonly List<string> _quickModes = new List<string>();
        private int _nextRoomId;

        public event Action<RegisteredRoom> OnRoomRegisteredEvent;
        public event Action<RegisteredRoom> OnRoomDestroyedEvent;

        public override void Initialize(ServerBehaviour server)
        {
            server.RegisterMessageHandler(MstOpCodes.RegisterRoomRequest, HandleRegisterRoom);
            server.RegisterMessageHandler(MstOpCodes.SaveRoomOptions, HandleSaveOptions);
            server.RegisterMessageHandler(MstOpCodes.FindGamesRequest, HandleFindGames);
            server.OnPeerDisconnectedEvent += peer =>
            {
                foreach (var room in _rooms.Values.Where(r => r.Peer == peer).ToArray()) DestroyRoom(room);
            };
        }

        public void InitQuickModes(List<string> modes)
        {
            _quickModes.Clear();
            _quickModes.AddRange(modes);
        }

        public RegisteredRoom GetRoom(int roomId) => _rooms.TryGetValue(roomId, out var room) ? room : null;
        public IEnumerable<RegisteredRoom> GetAllRooms() => _rooms.Values.ToList();
        public int GetRoomsCount() => _rooms.Count;

        public void DestroyRoom(RegisteredRoom room)
        {
            if (!_rooms.Remove(room.RoomId)) return;
            (room.Peer.GetProperty(RoomsPropertyKey) as Dictionary<int, RegisteredRoom>)?.Remove(room.RoomId);
            OnRoomDestroyedEvent?.Invoke(room);
        }

        private void HandleRegisterRoom(IIncomingMessage message)
        {
            var peer = message.Peer;
            var room = new RegisteredRoom(++_nextRoomId, peer, message.Deserialize(new RoomOptions()));
            _rooms[room.RoomId] = room;
            if (!(peer.GetProperty(RoomsPropertyKey) is Dictionary<int, RegisteredRoom> peerRooms))
                peer.SetProperty(RoomsPropertyKey, peerRooms = new Dictionary<int, RegisteredRoom>());
            peerRooms[room.RoomId] = room;
            message.Respond(room.RoomId, ResponseStatus.Success);
            OnRoomRegisteredEvent?.Invoke(room);
        }

        private void HandleSaveOptions(IIncomingMessage message)
        {
            var reader = Wire.Read(message.AsBytes());
            var room = GetRoom(reader.ReadInt32());
            if (room == null || room.Peer != message.Peer)
            {
                message.Respond("Room not found", ResponseStatus.NotFound);
                return;
            }
            room.ChangeOptions(reader.ReadPacket(new RoomOptions()));
            message.Respond(ResponseStatus.Success);
        }

        // Every filter entry is a requirement on the room; private rooms are found only by name or by asking for private ones.
        public bool Matches(RegisteredRoom room, MstProperties filters)
        {
            var options = room.Options;
            var custom = options.CustomOptions;
            if (!options.IsPublic && !filters.Has("mst.roomName") && !filters.Has("mst.roomIsPublic")) return false;
            foreach (var pair in filters.ToDictionary())
            {
                var key = pair.Key;
                var value = pair.Value;
                bool ok = key switch
                {
                    "mst.roomName" => options.Name == value,
                    "mst.roomIsPublic" => options.IsPublic == filters.AsBool(key),
                    "partySize" => options.MaxConnections - room.OnlineCount >= filters.AsInt(key),
                    "gamesToExclude" => !value.Split(';').Contains($"{options.RoomIp}:{options.RoomPort}"),
                    "roomMode" => value.Split(';').Contains(custom.AsString(key)),
                    "quick" => _quickModes.Contains(custom.AsString("roomMode")),
                    "ranked" => value == "ANY" || custom.Has(key),
                    "rankGroup" => !custom.Has("ranked") || custom.AsString(key) == value,
                    "browsing" or "spectatorFilter" => true,
                    _ => custom.Has(key) && (value.Length == 0 || custom.AsString(key) == value)
                };
                if (!ok) return false;
            }
            return true;
        }

        private void HandleFindGames(IIncomingMessage message)
        {
            var reader = Wire.Read(message.AsBytes());
            var kind = reader.ReadByte();
            int offset = reader.ReadInt32(), count = reader.ReadInt32();
            var filters = new MstProperties(reader.ReadDictionary());
            var found = _rooms.Values.Where(r => Matches(r, filters)).ToList();
            if (kind == 1)
            {
                message.Respond(found.Count, ResponseStatus.Success);
                return;
            }
            if (kind == 0)
            {
                var page = found.Skip(offset).Take(count).Select(r => r.ToGameInfo()).ToList();
                message.Respond(Wire.Pack(w =>
                {
                    w.Write(page.Count);
                    page.ForEach(w.Write);
                }), ResponseStatus.Success);
                return;
            }
            // One game with room for the party: the requester's own room, else the fullest room with players;
            // rooms nobody is in yet are waited for.
            found = found.Where(r => r.Options.MaxConnections - r.OnlineCount >= filters.AsInt("partySize", 1)).ToList();
            var own = found.FirstOrDefault(r => r.Options.CustomOptions.AsInt("mst.userId", -1) == message.Peer.Id);
            var game = own ?? found.Where(r => r.OnlineCount > 0).OrderByDescending(r => r.OnlineCount).FirstOrDefault();
            message.Respond(Wire.Pack(w =>
            {
                w.Write(game == null && found.Count > 0);
                w.Write(game != null);
                if (game != null) w.Write(game.ToGameInfo());
            }), ResponseStatus.Success);
        }
    }

    // Room side of a registered room.
    public class RoomController
    {
        public RoomController(int roomId, RoomOptions options, IClientSocket connection)
        {
            RoomId = roomId;
            Options = options;
            Connection = connection;
        }

        public int RoomId { get; }
        public RoomOptions Options { get; private set; }
        public IClientSocket Connection { get; }

        public void SaveOptionsWithoutRequest(RoomOptions options) => Options = options;

        public void SaveOptions(RoomOptions options, Action<bool, string> callback)
        {
            Options = options;
            var data = Wire.Pack(w =>
            {
                w.Write(RoomId);
                w.Write(options);
            });
            Connection.SendMessage(MstOpCodes.SaveRoomOptions, data, (status, response) =>
                callback?.Invoke(status == ResponseStatus.Success, status == ResponseStatus.Success ? null : response.AsString(status.ToString())));
        }
    }

    public class MstRoomsServer
    {
        public void RegisterRoom(RoomOptions options, Action<RoomController, string> callback)
        {
            var connection = Mst.Connection;
            if (!connection.IsConnected)
            {
                callback(null, "Not connected");
                return;
            }
            connection.SendMessage(MstOpCodes.RegisterRoomRequest, options, (status, response) =>
            {
                if (status == ResponseStatus.Success) callback(new RoomController(response.AsInt(), options, connection), null);
                else callback(null, response.AsString(status.ToString()));
            });
        }
    }

    public class MstMatchmakerClient
    {
        private static void Find(byte kind, MstProperties filters, int offset, int count, Action<EndianBinaryReader> onResult, Action onFail)
        {
            if (!Mst.Connection.IsConnected)
            {
                onFail();
                return;
            }
            var data = Wire.Pack(w =>
            {
                w.Write(kind);
                w.Write(offset);
                w.Write(count);
                w.Write((filters ?? new MstProperties()).ToDictionary());
            });
            Mst.Connection.SendMessage(MstOpCodes.FindGamesRequest, data, (status, response) =>
            {
                if (status == ResponseStatus.Success) onResult(Wire.Read(response.AsBytes()));
                else onFail();
            });
        }

        private static List<GameInfoPacket> ReadGames(EndianBinaryReader reader)
        {
            var games = new List<GameInfoPacket>();
            for (int i = reader.ReadInt32(); i > 0; i--) games.Add(reader.ReadPacket(new GameInfoPacket()));
            return games;
        }

        public void FindGames(Action<List<GameInfoPacket>> callback) => FindGames(new MstProperties(), callback);

        public void FindGames(MstProperties filters, Action<List<GameInfoPacket>> callback) =>
            FindGamesWithOffset(filters, 0, int.MaxValue, callback);

        public void FindGamesWithOffset(MstProperties filters, int offset, int count, Action<List<GameInfoPacket>> callback) =>
            Find(0, filters, offset, count, r => callback(ReadGames(r)), () => callback(new List<GameInfoPacket>()));

        public void FindGamesCount(MstProperties filters, Action<int> callback) =>
            Find(1, filters, 0, 0, r => callback(r.ReadInt32()), () => callback(0));

        public void FindOneGame(MstProperties filters, Action<GameInfoPacket, bool> callback) =>
            Find(2, filters, 0, 1, r =>
            {
                var waitForPlayers = r.ReadBoolean();
                callback(r.ReadBoolean() ? r.ReadPacket(new GameInfoPacket()) : null, waitForPlayers);
            }, () => callback(null, false));
    }
}
