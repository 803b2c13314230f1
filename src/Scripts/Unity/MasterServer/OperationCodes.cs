using MasterServerToolkit.MasterServer;

// The game's own master-server messages, apart from MST's codes and the game's other ones:
// 105/106 version check, 117 event message, 120-134 party (OpCodes), 137 reward (MessageCode), 31014 allocation.
// The master forwards JoinRoomRequest to the room, which listens on MstOpCodes.JoinRoomRequest;
// a Multiplay room gets its options (CheckOptionsMessage) on MstOpCodes.RemoteCreateRoomForClient;
// rooms ask for a join code with MstMessageType.GenerateJoinCode.
public enum OperationCodes : ushort
{
    GetOnlinePlayers = 101,
    UpdateServerOnlinePlayers = MstOpCodes.UpdateRoom,
    GetRoomsCount = 103,
    GetMasterTime = 104,
    InitPeerID = 109,
    SpamTest = 110,
    RoomRegistered = 111,
    CheckOptionsMessage = MstOpCodes.RemoteCreateRoomForClient,
    FriendRequest = 113,
    InitMultiplayRoom = 114,
    UpdatePresence = 115,
    HealthCheckup = 135,
    JoinRoomRequest = MstOpCodes.JoinRoomRequest,
    GenerateJoinCode = MstMessageType.GenerateJoinCode
}
