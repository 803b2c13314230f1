/// <summary>
/// Peer-id initialization reuses OperationCodes' value; two Xsolla sync codes follow.
/// </summary>
public enum Opcodes : ushort
{
    InitializePeerId = (ushort)OperationCodes.InitPeerID,
    XsollaSync = 116,
    XollaSyncNickname = 118
}
