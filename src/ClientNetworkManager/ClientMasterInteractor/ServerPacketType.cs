/// <summary>
/// Its one member carries the same ushort code as OperationCodes.RoomRegistered.
/// </summary>
public enum ServerPacketType : ushort
{
    RoomRegistered = (ushort)OperationCodes.RoomRegistered
}
