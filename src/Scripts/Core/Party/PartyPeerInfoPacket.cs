/*
 * Carries one party member's id, four byte flags (1 means true) and nickname as a serializable
 * packet. The writer and the reader must keep the same order and types: an int, four bytes, then a
 * string.
 */
using MasterServerToolkit.Networking;

public class PartyPeerInfoPacket : SerializablePacket
{
    public int Id;
    public byte IsHost;
    public byte Reconnecting;
    public byte ConnectingToGame;
    public byte InGame;
    public string Nickname;

    /// <summary>
    /// Lets a receiver create an empty instance and then fill it through FromBinaryReader.
    /// </summary>
    public PartyPeerInfoPacket()
    { }

    public PartyPeerInfoPacket(int id, byte isHost, byte reconnecting, byte connectingToGame, byte inGame, string nickname)
    {
        Id = id;
        IsHost = isHost;
        Reconnecting = reconnecting;
        ConnectingToGame = connectingToGame;
        InGame = inGame;
        Nickname = nickname;
    }

    public override void ToBinaryWriter(EndianBinaryWriter writer)
    {
        writer.Write(Id);
        writer.Write(IsHost);
        writer.Write(Reconnecting);
        writer.Write(ConnectingToGame);
        writer.Write(InGame);
        writer.Write(Nickname);
    }

    public override void FromBinaryReader(EndianBinaryReader reader)
    {
        // Reads in exactly the order ToBinaryWriter writes. Reordering either side shifts every
        // field that comes after the change.
        Id = reader.ReadInt32();
        IsHost = reader.ReadByte();
        Reconnecting = reader.ReadByte();
        ConnectingToGame = reader.ReadByte();
        InGame = reader.ReadByte();
        Nickname = reader.ReadString();
    }

    public override string ToString()
    {
        return $"Peer Id: {Id}; IsHost: {IsHost}; Reconnecting: {Reconnecting}; " +
        $"ConnectingToGame: {ConnectingToGame}; InGame: {InGame}; Nickname: {Nickname}";
    }
}
