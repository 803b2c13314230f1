// The game's own master-server messages, beside MST's own op codes and the game's other codes:
// 105/106 version check, 117 event message, 120-134 party (OpCodes), 137 reward (MessageCode), 31014 allocation.
// JoinRoomRequest is also what the master forwards to the room, which listens on MstOpCodes.JoinRoomRequest.
public enum OperationCodes : ushort
{
    GetOnlinePlayers = 101,
    UpdateServerOnlinePlayers = 102,
    GetRoomsCount = 103,
    GetMasterTime = 104,
    JoinRoomRequest = 107,
    GenerateJoinCode = 108,
    InitPeerID = 109,
    SpamTest = 110,
    RoomRegistered = 111,
    CheckOptionsMessage = 112,
    FriendRequest = 113,
    InitMultiplayRoom = 114,
    UpdatePresence = 115,
    HealthCheckup = 135
}
