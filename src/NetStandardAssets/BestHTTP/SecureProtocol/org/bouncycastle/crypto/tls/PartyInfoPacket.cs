/*
 * A party snapshot sent over the network: the writer puts Id, Matchmaking, a ushort member count,
 * each member packet and then the properties dictionary, and the reader reads the same fields in
 * the same order.
 */
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;

public class PartyInfoPacket : SerializablePacket
{
    public int Id;
    public byte Matchmaking;
    public MstProperties Properties;
    public List<PartyPeerInfoPacket> PeerPackets = new List<PartyPeerInfoPacket>();

    /// <summary>
    /// Leaves Properties null until FromBinaryReader fills it.
    /// </summary>
    public PartyInfoPacket()
    {
        
    }
    public PartyInfoPacket(int id, byte matchmaking, List<PartyPeerInfoPacket> peerPackets)
    {
        Id = id;
        Matchmaking = matchmaking;
        PeerPackets = peerPackets;
        Properties = new MstProperties();
    }

    public override void ToBinaryWriter(EndianBinaryWriter writer)
    {
        writer.Write(Id);
        writer.Write(Matchmaking);
        // The count is written as a ushort and must equal the number of member packets that
        // follow, since the reader uses it to know how many to read.
        ushort count = (ushort)PeerPackets.Count;
        writer.Write(count);
        foreach (var peerPacket in PeerPackets)
        {
            writer.Write(peerPacket);
        }
        writer.Write(Properties.ToDictionary());
    }

    public override void FromBinaryReader(EndianBinaryReader reader)
    {
        Id = reader.ReadInt32();
        Matchmaking = reader.ReadByte();
        ushort count = reader.ReadUInt16();
        for (int i = 0; i < count; i++)
        {
            PartyPeerInfoPacket packet = new PartyPeerInfoPacket();
            PeerPackets.Add(reader.ReadPacket(packet));
        }
        Properties = new MstProperties(reader.ReadDictionary());
    }

    public override string ToString()
    {
        string log = $"Party Id: {Id}; Matchmaking: {Matchmaking}; ";
        for (int i = 0; i < PeerPackets.Count; i++)
        {
            log += $"{PeerPackets[i]}; ";
        }
        log += Properties.ToReadableString("; ", " : ");
        return log;
    }
}
