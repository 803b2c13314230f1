// The master relays AddFriendAsk to the target as OperationCodes.FriendRequest (113).
public enum PlayerMessageOpCodes : ushort
{
    AddFriendAsk = (ushort)OperationCodes.FriendRequest
}
