/*
 * Checks how a party survives lost connections. When the master drops a peer, the party keeps its
 * entry flagged as reconnecting until TimeToReconnect runs out. A returning client resyncs that
 * old peer id under its new one, or after a master reboot rebuilds the party under its old id and
 * lets other members resync into it. When a resync fails, the client asks for a new party of its
 * own.
 */
using System.Linq;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using UnityEngine;
using Xsolla.Core;
using Xunit;

// A disconnected member is kept as reconnecting for TimeToReconnect; the client resyncs its old peer into the
// party, or after a master reboot rebuilds the party under its old id; a failed resync asks for a fresh party.
public class PartyResyncTests : EngineTest
{
    public PartyResyncTests() => XsollaBackend.Reset();

    /// <summary>
    /// Throws unless exactly one entry has the id.
    /// </summary>
    private static PartyPeerInfoPacket Entry(PartyMember member, int id) => member.Party.PeerPackets.Single(p => p.Id == id);

    // The master drops the client's connection; its lobby reconnects and the user id and Xsolla sync follow.
    private static int DropAndReconnect(PartyClient client, PartyMaster master, float away = 0.5f)
    {
        // The old id is returned so callers can compare it with the new peer id after
        // reconnecting.
        int oldId = Mst.Connection.Peer.Id;
        // The null-conditional call tolerates a peer the master has already dropped.
        master.Server.GetPeer(oldId)?.Disconnect("lost");
        EngineHost.Run(away);
        client.Interactor.Reconnect();
        // Waits up to 6 s for the party to initialize, then half a second more for the later
        // syncs.
        EngineHost.RunUntil(() => client.Party.Initialized, 6);
        EngineHost.Run(0.5f);
        return oldId;
    }

    [Fact]
    public void ADroppedClientResyncsIntoItsPartyUnderItsNewPeer()
    {
        var master = new PartyMaster(timeToReconnect: 5f);
        var client = new PartyClient("hostuser");
        client.EnterLobby();
        int party = client.Party.Id;
        var bob = new PartyMember("Bob");
        bob.Join(party);

        int oldId = Mst.Connection.Peer.Id;
        master.Server.GetPeer(oldId).Disconnect("lost");
        EngineHost.Step();
        // One step is enough for the master to flag the dropped peer as reconnecting to the
        // others.
        Assert.Equal(1, Entry(bob, oldId).Reconnecting);
        Assert.False(client.Party.Initialized);

        client.Interactor.Reconnect();
        EngineHost.RunUntil(() => client.Party.Initialized, 6);
        EngineHost.Run(1f);
        int newId = Mst.Connection.Peer.Id;
        Assert.NotEqual(oldId, newId);
        Assert.Equal(party, client.Party.Id);
        Assert.True(client.Party.IsHost);
        // The resynced peer is listed after the member that stayed, and it keeps the host role.
        Assert.Equal(new[] { bob.Id, newId }, bob.Ids());
        Assert.Equal(newId, bob.HostId());
        Assert.All(bob.Party.PeerPackets, p => Assert.Equal(0, p.Reconnecting));

        // And again: a resynced client can resync once more.
        DropAndReconnect(client, master);
        Assert.Equal(party, client.Party.Id);
        Assert.Equal(new[] { bob.Id, Mst.Connection.Peer.Id }, bob.Ids());
    }

    [Fact]
    public void AMemberWhoDoesNotComeBackIsRemovedAfterItsTimeAndTheHostReplaced()
    {
        // A 3 s window: at 2.5 s both dropped peers are still reconnecting and the old host keeps
        // the host role; by 3.5 s both are removed and the last member becomes host.
        var master = new PartyMaster(timeToReconnect: 3f);
        var host = new PartyMember("Host");
        var bob = new PartyMember("Bob");
        var carol = new PartyMember("Carol");
        int party = host.Party.Id;
        bob.Join(party);
        carol.Join(party);

        int hostId = host.Id;
        master.Server.GetPeer(hostId).Disconnect("lost");
        master.Server.GetPeer(bob.Id).Disconnect("lost");
        EngineHost.Run(2.5f);
        Assert.Equal(1, Entry(carol, hostId).Reconnecting);
        Assert.Equal(hostId, carol.HostId());
        EngineHost.Run(1f);
        Assert.Equal(new[] { carol.Id }, carol.Ids());
        Assert.Equal(carol.Id, carol.HostId());

        // Resyncs that find no party or no such reconnecting peer fail.
        host.Connect();
        // Fails for each case in turn: a party id that does not exist, a peer that was already
        // removed, and a peer in the party that is not reconnecting.
        Assert.Equal(ResponseStatus.Failed, host.Ask(OpCodes.PartyResyncOldPeer, $"{party + 5};{hostId};0;0").status);
        Assert.Equal(ResponseStatus.Failed, host.Ask(OpCodes.PartyResyncOldPeer, $"{party};{hostId};0;0").status);
        Assert.Equal(ResponseStatus.Failed, host.Ask(OpCodes.PartyResyncOldPeer, $"{party};{carol.Id};0;0").status);
    }

    [Fact]
    public void AfterAMasterRebootThePartyIsRebuiltUnderItsOldIdAndTheOthersRejoinIt()
    {
        var master = new PartyMaster();
        var client = new PartyClient("hostuser");
        client.EnterLobby();
        var bob = new PartyMember("Bob");
        bob.Join(client.Party.Id);
        int bobOld = bob.Id;
        EngineHost.Step();
        Assert.Equal(2, client.Party.PlayersCount);

        master = PartyMaster.Reboot(master);
        // Takes a peer id on the new master so the reconnecting client cannot get its old id back
        // by chance.
        new PartyMember("Someone"); // peer ids on the new master are not the old ones
        client.Interactor.Reconnect();
        EngineHost.RunUntil(() => client.Party.Initialized, 6);
        EngineHost.Step();
        Assert.True(client.Party.IsHost);
        Assert.Equal(2, client.Party.PlayersCount);
        // The rebuilt party lists the other member's old entry as reconnecting until that member
        // resyncs.
        Assert.True(client.Party.IsSomeoneReconnecting());
        int rebuilt = client.Party.Id;

        // Bob's client sends its last party with its old id.
        bob.Connect();
        // Reuses the member's last synced party and adds the old peer id and game flags to it
        // before sending.
        var packet = bob.Party;
        packet.Properties.Add("OldSenderId", bobOld);
        packet.Properties.Add("ConnectingToGame", 0);
        packet.Properties.Add("InGame", 0);
        Assert.Equal(ResponseStatus.Success, Resync(bob, packet));
        EngineHost.Step();
        Assert.Equal(rebuilt, bob.Party.Id);
        // The rebuilt host stays first, and the resynced member takes the place of its old entry.
        Assert.Equal(new[] { Mst.Connection.Peer.Id, bob.Id }, bob.Ids());
        Assert.Equal(Mst.Connection.Peer.Id, bob.HostId());
        Assert.False(client.Party.IsSomeoneReconnecting());
    }

    private static ResponseStatus Resync(PartyMember member, PartyInfoPacket packet)
    {
        ResponseStatus? status = null;
        // Sent as a request, so the status comes back in the response callback.
        member.Socket.SendMessage(OpCodes.PartyResyncAfterReboot, packet, (s, r) => status = s);
        EngineHost.RunUntil(() => status.HasValue, 1);
        // Returns Timeout if no answer arrives within 1 s.
        return status ?? ResponseStatus.Timeout;
    }

    [Fact]
    public void AFailedResyncAsksForAFreshParty()
    {
        var master = new PartyMaster(timeToReconnect: 1f);
        var client = new PartyClient("hostuser");
        client.EnterLobby();
        int party = client.Party.Id;
        // Staying away for 2 s outlasts the 1 s window, so the old entry is gone before the resync
        // and the client falls back to a new party.
        DropAndReconnect(client, master, away: 2f);
        Assert.True(client.Party.Initialized);
        Assert.NotEqual(party, client.Party.Id);
        Assert.True(client.Party.IsHost);
        Assert.Equal(1, client.Party.PlayersCount);
    }
}
