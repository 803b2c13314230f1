/// <summary>
/// Party and matchmaking codes 120 to 134. They cover invites, joining, party sync and resync,
/// starting and stopping matchmaking, found games, members joining or quitting a game, and
/// removing, kicking or leaving members.
/// </summary>
public static class OpCodes
{
    public const ushort PartyInviteReq = 120;
    public const ushort PartyInvite = 121;
    public const ushort JoinPartyReq = 122;
    public const ushort PartySyncMsg = 123;
    public const ushort InitPartyReq = 124;
    public const ushort PartyResyncOldPeer = 125;
    public const ushort PartyResyncAfterReboot = 126;
    public const ushort StartMatchmaking = 127;
    public const ushort StopMatchmaking = 128;
    public const ushort PartyGameFound = 129;
    public const ushort MemberConnectedToGame = 130;
    public const ushort MemberQuitGame = 131;
    public const ushort PartyRemoveMemberMsg = 132;
    public const ushort KickPartyMemberReq = 133;
    public const ushort LeavePartyReq = 134;
}
