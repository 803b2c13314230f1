/*
 * Adds custom request handlers and room-registration follow-ups to a master server. Start binds
 * each operation code listed in the inspector to HandleMessage. HandleMessage drops requests when
 * the server is not running or the sender has disconnected, and otherwise dispatches by opcode.
 * When a room registers, its owning player peer is told the room id; ownership comes either from
 * the room's own options or from the allocation requester, looked up by room address. Join
 * requests are forwarded to the room's peer, and the player's original request is kept per peer so
 * the room's later reply can be answered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MasterServerToolkit.Logging;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using UnityEngine;

public class CustomMessageHandlers : MonoBehaviour
{
    [SerializeField]
    private ServerBehaviour _server;

    [SerializeField]
    private RoomsModule _roomsModule;

    [SerializeField]
    private SpawnersModule _spawnersModule;

    [SerializeField]
    private ClientToMasterConnector _checkupConnector;

    /// <summary>
    /// Opcodes absent from this list get no handler from Start, so their messages never reach
    /// HandleMessage through this component.
    /// </summary>
    [SerializeField]
    private List<OperationCodes> _handleMessages = new List<OperationCodes>();

    [SerializeField]
    private ServerAllocationRequester _allocationRequester;

    [SerializeField]
    private PopupBuildInfo _buildInfo;
    
    /// <summary>
    /// Pending join requests keyed by the requesting player's peer; a newer request from the same
    /// peer overwrites the older entry.
    /// </summary>
    private readonly Dictionary<IPeer, IIncomingMessage> _playerRequestMessagePairs
        = new Dictionary<IPeer, IIncomingMessage>();

    private const string _logStart = "[CustomMessageHandlers] ";

    /// <summary>
    /// Generated once per instance in Awake; the "N" format gives 32 hex digits without hyphens,
    /// and the value is returned alongside the peer id in InitPeerID replies.
    /// </summary>
    private string _guid;
    /// <summary>
    /// Counter shared by every peer's SpamTest requests; it starts at 0, so the first reply carries
    /// 1.
    /// </summary>
    private int _testMsgId;

    private void Awake()
    {
        _guid = Guid.NewGuid().ToString("N");
    }

    private void Start()
    {
        // Each enum value that also appears in the inspector list is bound to HandleMessage under
        // its numeric opcode.
        foreach (var opCodeValue in Enum.GetValues(typeof(OperationCodes)))
        {
            var opCode = (ushort)opCodeValue;
            if(!_handleMessages.Contains((OperationCodes)opCode))
                continue;
            
            var packetHandler = new PacketHandler(opCode, HandleMessage);
            _server.RegisterMessageHandler(packetHandler);
        }
        
        // Subscribed in Start and removed in OnDestroy, so only registrations after Start reach
        // this component.
        _roomsModule.OnRoomRegisteredEvent += OnRoomRegistered;
    }
    
    private void OnDestroy()
    {
        _roomsModule.OnRoomRegisteredEvent -= OnRoomRegistered;
    }

    private void OnRoomRegistered(RegisteredRoom room)
    {
        // A room counts as spawned whenever its custom options contain the "spawnedProcess" key,
        // whatever its value; otherwise the allocation requester is consulted.
        var roomSpawned = room.Options.CustomOptions.Has("spawnedProcess");
        Logger.Log($"{_logStart} [OnRoomRegistered] Spawned process: {roomSpawned}");
        if (roomSpawned)
        {
            RegisterSpawnedRoom(room);
        }
        else
        {
            RegisterMultiplayRoom(room);
        }
    }

    private void RegisterSpawnedRoom(RegisteredRoom room)
    {
        // Owner peer id defaults to 0 when the option is absent; an unknown or disconnected owner
        // gets no notification.
        var ownerId = room.Options.CustomOptions.AsInt("mst.userId", 0);
        
        Logger.Log($"{_logStart} Spawned Room registered!");
        Logger.Log($"{_logStart} Owner id: {ownerId}");

        IPeer peer = _server.GetPeer(ownerId);
        if (peer is null || !peer.IsConnected)
            return;

        peer.SendMessage((ushort)OperationCodes.RoomRegistered, room.RoomId);
    }

    private void RegisterMultiplayRoom(RegisteredRoom room)
    {
        // The allocation requester is queried with the string "RoomIp:RoomPort".
        string roomAddress = $"{room.Options.RoomIp}:{room.Options.RoomPort}";
        if (_allocationRequester.TryGetInfoForRoom(roomAddress, out ServerAllocationRequester.RequestInfo info))
        {
            Logger.Log($"{_logStart} New Multiplay room registered!");
            Logger.Log($"{_logStart} Address: {roomAddress}; Owner: {info.OwnerId}");

            // Adding owner id to room options
            var options = info.Options;
            // The owner id is written into the requested options before they replace the room's
            // options, so later reads of "mst.userId", such as the join-code check, find it.
            options.Set("mst.userId", info.OwnerId);
            room.InitNewRoomOptions(options);

            // The room's own peer receives the final serialized options before the owner is
            // notified.
            room.Peer.SendMessage((ushort)OperationCodes.CheckOptionsMessage, room.Options.ToBytes());

            IPeer peer = _server.GetPeer(info.OwnerId);
            if (peer is null || !peer.IsConnected)
                return;

            peer.SendMessage((ushort)OperationCodes.RoomRegistered, room.RoomId);
        }
        else
        {
            // An unmatched room named "_" is told to initialise via InitMultiplayRoom and is not
            // logged; any other unmatched room is only logged.
            if (room.Options.Name == "_")
            {
                room.Peer.SendMessage((ushort)OperationCodes.InitMultiplayRoom);
                return;
            }
                
            Logger.Log($"{_logStart} Old Multiplay room registered!");
        }
    }

    private void HandleMessage(IIncomingMessage message)
    {
        // These guards cover every opcode, and a skipped request gets no response at all.
        if (_server == null || !_server.IsRunning)
        {
            Debug.Log($"{_logStart}" + "Server is null or not running -> skipping message request!");
            return;
        }
        
        if (!message.Peer.IsConnected)
        {
            Debug.Log($"{_logStart}" + $"Peer {message.Peer.Id} disconnected -> skipping message request!");
            return;
        }
        
        var opCode = (OperationCodes)message.OpCode;
        
        switch (opCode)
        {
            case OperationCodes.GetOnlinePlayers:
                HandleGetOnlinePlayersMessage(message);
                return;
            case OperationCodes.UpdateServerOnlinePlayers:
                HandleUpdateServerOnlinePlayersMessage(message);
                return;
            case OperationCodes.GetRoomsCount:
                HandleGetRoomsCountMessage(message);
                return;
            case OperationCodes.GetMasterTime:
                HandleGetMasterTimeMessage(message);
                return;
            case OperationCodes.JoinRoomRequest:
                HandleJoinRoomRequestMessage(message);
                return;
            case OperationCodes.GenerateJoinCode:
                HandleGenerateJoinCodeMessage(message);
                return;
            case OperationCodes.SpamTest:
                HandleSpamTestMessage(message);
                return;
            case OperationCodes.InitPeerID:
                HandleInitPeerIdMessage(message);
                return;
            case OperationCodes.UpdatePresence:
                HandleUpdatePresenceMessage(message);
                return;
            case OperationCodes.FriendRequest:
                HandleFriendRequestMessage(message);
                return;
            case OperationCodes.HealthCheckup:
                HandleHealthCheckupMessage(message);
                return;
            default:
                // Opcodes that are registered through the list but have no case get an empty reply
                // with NotHandled status.
                IOutgoingMessage unknownOpCodeMsg = MessageHelper.Create(message.OpCode);
                message.Respond(unknownOpCodeMsg, ResponseStatus.NotHandled);
                return;
        }
    }

    private void HandleGetOnlinePlayersMessage(IIncomingMessage message)
    {
        // The player count is all connected peers, minus one per registered room and per spawner,
        // minus one more if the checkup connector is connected. For example, 20 peers, 3 rooms, 2
        // spawners and a connected checkup give 20 − 3 − 2 − 1 = 14.
        int roomsCount = _roomsModule.GetRoomsCount();
        int spawnersCount = _spawnersModule.GetSpawners().Count;
        int onlinePlayersCount = _server.CurrentPeersCount - roomsCount - spawnersCount;
        var checkupConnected = _checkupConnector.Connection.IsConnected;

        if (checkupConnected)
        {
            onlinePlayersCount--;
        }

        IOutgoingMessage response = MessageHelper.Create(message.OpCode, onlinePlayersCount);
        message.Respond(response, ResponseStatus.Success);
    }

    private void HandleUpdateServerOnlinePlayersMessage(IIncomingMessage message)
    {
        Logger.Log($"{_logStart}" + "Start handling update server online players message");
        Logger.Log($"{_logStart}" + $"Message: {message.AsString()}");
        
        IOutgoingMessage response;
        // The payload is colon-separated, with the room id at index 1 and the player count at
        // index 2; index 0 is not read. For example, "x:12:8" sets room 12 to 8 players.
        var info = message.AsString().Split(':');

        if (string.IsNullOrEmpty(info[1]))
        {
            response = MessageHelper.Create(message.OpCode, "Room id is null or empty!");
            message.Respond(response, ResponseStatus.Error);
            return;
        }
        
        if (string.IsNullOrEmpty(info[2]))
        {
            response = MessageHelper.Create(message.OpCode, "Players count is null or empty!");
            message.Respond(response, ResponseStatus.Error);
            return;
        }

        var roomId = Convert.ToInt32(info[1]);
        RegisteredRoom room;
        // A failure converting the count, finding the room or updating it is answered with Error
        // and the exception's message.
        try
        {
            var onlineCount = Convert.ToInt32(info[2]);
            Logger.Log($"{_logStart}" + $"Room id is: {roomId}");
            
            room = _roomsModule.GetRoom(roomId);
            room.UpdateNgoPlayersCount(onlineCount);
        }
        catch (Exception exception)
        {
            response = MessageHelper.Create(message.OpCode, $"Exception occured! {exception.Message}");
            message.Respond(response, ResponseStatus.Error);
            return;
        }
        
        Logger.Log($"{_logStart}" + $"Server {room.Options.Name}:{roomId} online players updated to {room.OnlineCount}!");
        response = MessageHelper.Create(message.OpCode);
        message.Respond(response, ResponseStatus.Success);
    }

    /// <summary>
    /// Logs the name and id of each registered room.
    /// </summary>
    private void AllRoomsInfo()
    {
        Logger.Log($"{_logStart}" + "All registered rooms info:");
        foreach (var room in _roomsModule.GetAllRooms())
        {
            Logger.Log($"{_logStart}" + $"Name: {room.Options.Name}; Id: {room.RoomId}");
        }
    }

    private void HandleGetRoomsCountMessage(IIncomingMessage message)
    {
        // Counts rooms, not players, per game mode by matching each room's "roomMode" option
        // against the GameMode.Modes names. Counts are sent in enum order, separated by
        // semicolons. For example, with modes A, B, C and rooms in A, A, C, the reply is "2;0;1".
        var modes = Enum.GetNames(typeof(GameMode.Modes));
        var modesPlayers = new int[modes.Length]; 
        foreach (var room in _roomsModule.GetAllRooms())
        {
            var mode = room.Options.CustomOptions.AsString("roomMode", "");
            for (int i = 0; i < modes.Length; i++)
            {
                if (mode == modes[i])
                {
                    modesPlayers[i]++;
                }
            }
        }

        var data = "";
        for (int j = 0; j < modesPlayers.Length; j++)
        {
            data += $"{modesPlayers[j]};";
        }

        // Strips the trailing ';' that the loop leaves after the last count.
        data = data.Remove(data.Length - 1);
        var responseMessage = MessageHelper.Create(message.OpCode, data);
        message.Respond(responseMessage, ResponseStatus.Success);

    }

    private void HandleGetMasterTimeMessage(IIncomingMessage message)
    {
        // Time.time is the seconds since this master started, sent as text.
        var curTime = Time.time;
        
        var response = MessageHelper.Create(message.OpCode, curTime.ToString());
        message.Respond(response, ResponseStatus.Success);
    }

    private void HandleJoinRoomRequestMessage(IIncomingMessage message)
    {
        var peer = message.Peer;
        // The request is stored before any validation, so the room's later reply can be answered
        // through it.
        _playerRequestMessagePairs[peer] = message;
        
        // Payload format is "roomId;xsollaId;partyId;partySize"; the room id goes through
        // int.Parse.
        var info = message.AsString().Split(';');
        var roomId = int.Parse(info[0]);
        var xsollaId = info[1];
        var partyId = info[2];
        var partySize = info[3];

        Logger.Log($"{_logStart}" + $"Player {peer.Id} with xsolla id {xsollaId} requested to join room with id {roomId}; Party id: {partyId}; Party size: {partySize}");
        
        var room = _roomsModule.GetRoom(roomId);

        // An unknown room, like a disconnected room peer below, drops the stored request and
        // answers NotFound.
        if(room is null)
        {
            _playerRequestMessagePairs.Remove(peer);
            message.Respond(ResponseStatus.NotFound);
            return;
        }
        
        var peerRoom = room.Peer;
        if (!peerRoom.IsConnected)
        {
            _playerRequestMessagePairs.Remove(peer);
            message.Respond(ResponseStatus.NotFound);
            return;
        }
        
        // The forwarded payload swaps the room id for the requester's peer id, which the room
        // echoes back so the callback knows whom to answer.
        var data = $"{peer.Id};{xsollaId};{partyId};{partySize}";
        var joinMsg = MessageHelper.Create((ushort)OperationCodes.JoinRoomRequest, data);
        joinMsg.AckRequestId = peerRoom.Id;
        
        // The room's reply is handled by OnHandleJoinRoomRequestCallback.
        peerRoom.SendMessage(joinMsg, OnHandleJoinRoomRequestCallback);
    }

    private void OnHandleJoinRoomRequestCallback(ResponseStatus status, IIncomingMessage response)
    {
        var msg = response.AsString();
        Console.WriteLine($"{_logStart} [OnHandleJoinRoomRequestCallback] Msg: {msg}; Status: {status}");

        // Replies whose body is not an integer player id are ignored.
        if (int.TryParse(msg, out var playerId))
        {
            var playerPeer = _server.GetPeer(playerId);
            
            if(!playerPeer.IsConnected)
                return;
            
            // A non-success status from the room is passed to the player unchanged.
            if (status != ResponseStatus.Success)
            {
                _playerRequestMessagePairs[playerPeer].Respond(status);
                return;
            }

            // Reads property 26001 of the replying room peer as a dictionary of registered rooms
            // and describes the first value in enumeration order.
            var roomsDic = response.Peer.GetProperty(26001) as Dictionary<int, RegisteredRoom>;
            if (roomsDic!.Count == 0)
            {
                _playerRequestMessagePairs[playerPeer].Respond(ResponseStatus.NotFound);
                return;
            }
            var room = new List<RegisteredRoom>(roomsDic.Values)[0];

            // The packet carries the room's id, its "ip:port" address, max connections, name,
            // online count and custom options, and is sent with the room's status.
            var infoPacket = new GameInfoPacket
            {
                Id = room.RoomId,
                Address = room.Options.RoomIp + ":" + room.Options.RoomPort,
                MaxPlayers = room.Options.MaxConnections,
                Name = room.Options.Name,
                OnlinePlayers = room.OnlineCount,
                Properties = room.Options.CustomOptions
            }.ToBytes();

            _playerRequestMessagePairs[playerPeer].Respond(infoPacket, status);
        }
    }

    private void HandleGenerateJoinCodeMessage(IIncomingMessage message)
    {
        var peer = message.Peer;
        var roomId = message.AsInt();
        Logger.Log($"{_logStart}" + $"Room {roomId} requested a join code!");

        // Enumerable.Range(1000, 9000) yields 1000 through 9999, every four-digit number.
        var freeValues = new List<int>(Enumerable.Range(1000, 9000));
        Logger.Log($"{_logStart}" + $"Join code will be in a range from {freeValues[0]} to {freeValues[^1]}");
        
        foreach (var curRoom in _roomsModule.GetAllRooms())
        {
            var name = curRoom.Options.Name;
            Logger.Log($"{_logStart}" + "Checking room " + name);
            // Any room whose name parses as an int has that value removed, so the new code cannot
            // match an existing numeric room name.
            if (int.TryParse(name, out var value))
            {
                freeValues.Remove(value);
            }
        }

        // The int overload of Random.Range excludes its maximum, so the index runs from 0 to Count
        // − 1.
        var number = freeValues[UnityEngine.Random.Range(0, freeValues.Count)];
        Logger.Log($"{_logStart}" + $"Room {roomId} join code is {number}");

        var room = _roomsModule.GetRoom(roomId);
        // The code is drawn before authorisation. The caller must be the room's own peer or match
        // its "mst.userId" option; otherwise the reply is Unauthorized and the drawn code is
        // dropped.
        if (room is null || (room.Peer != peer && room.Options.CustomOptions.AsInt("mst.userId", 0) != peer.Id))
        {
            message.Respond(ResponseStatus.Unauthorized);
            return;
        }
        var options = room.Options;
        // The join code becomes the room's name, which is why numeric names are excluded above.
        options.Name = number.ToString();
        room.ChangeOptions(options);
        Logger.Log($"{_logStart}" + $"Room {roomId} name was changed to {room.Options.Name}");

        var response = MessageHelper.Create(message.OpCode, number);
        message.Respond(response, ResponseStatus.Success);
    }

    private void HandleSpamTestMessage(IIncomingMessage message)
    {
        _testMsgId++;
        var response = MessageHelper.Create(message.OpCode, _testMsgId);
        message.Respond(response, ResponseStatus.Success);
    }

    private void HandleInitPeerIdMessage(IIncomingMessage message)
    {
        if(!message.Peer.IsConnected)
            return;

        // Reply is "guid;peerId", pairing this instance's id with the caller's peer id.
        var data = $"{_guid};{message.Peer.Id}";
        message.Respond(data, ResponseStatus.Success);
    }

    private void HandleUpdatePresenceMessage(IIncomingMessage message)
    {
        if(!message.Peer.IsConnected)
            return;
        
        var content = message.AsString();
        var onlineStatus = new byte[1];
        Logger.Log($"{_logStart}" + " Handling update presence msg; Msg: " + content);
        // Payload is "lastLogin|peerId". The status byte is 1 only when that peer exists with a
        // non-empty LastLogin equal to the given string, and 0 otherwise.
        var data = content.Split('|');
        var lastLogin = data[0];
        var peerId = int.Parse(data[1]);
        
        var peer = _server.GetPeer(peerId);
        if(peer != null && !string.IsNullOrEmpty(peer.LastLogin) && peer.LastLogin == lastLogin)
        {
            onlineStatus[0] = 1;
            Logger.Log($"{_logStart} Found! Peer {peer.Id}:{peer.Nickname} is ONLINE");
        }

        var response = MessageHelper.Create(message.OpCode, onlineStatus);
        message.Respond(response, ResponseStatus.Success);
    }

    private void HandleFriendRequestMessage(IIncomingMessage message)
    {
        // The last colon-separated part is the target peer id, and the first part is forwarded to
        // that peer under FriendRequest; the sender receives no reply on any path.
        var info = message.AsString().Split(":");
        if(!Int32.TryParse(info[^1], out var peerId))
        {
            Logger.LogError($"{_logStart}" + $"[HandleFriendRequestMessage] Couldn't convert {info[^1]} to int!");
            return;
        }
        var id = info[0];
        var peer = _server.GetPeer(peerId);
        if(peer is null || !peer.IsConnected)
            return;

        Logger.Log($"{_logStart}" + $"Sending friend request from user {message.Peer} to user {peerId}!");
        var msg = MessageHelper.Create((ushort)OperationCodes.FriendRequest, id);
        peer.SendMessage(msg);
    }

    private void HandleHealthCheckupMessage(IIncomingMessage message)
    {
        Logger.Log($"{_logStart} [HandleHealthCheckupMessage]");
        // Replies Success with no payload.
        message.Respond(ResponseStatus.Success);
    }
}
