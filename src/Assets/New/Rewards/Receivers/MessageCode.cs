/// <summary>
/// Message codes for the room-count request and player rewards; room count shares OperationCodes'
/// value.
/// </summary>
public static class MessageCode
{
    public const ushort GetRoomsCount = (ushort)OperationCodes.GetRoomsCount;
    public const ushort PlayerReward = 137;
}
