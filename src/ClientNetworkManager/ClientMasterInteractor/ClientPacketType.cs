/// <summary>
/// Its one member carries the same ushort code as OperationCodes.JoinRoomRequest.
/// </summary>
public enum ClientPacketType : ushort
{
    InviteJoinRequest = (ushort)OperationCodes.JoinRoomRequest
}
