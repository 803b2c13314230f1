/*
 * Runs matchmaking for a party end to end against a live master. In the first test a real client
 * is host, and its search and the game its interactor joins reach two raw members. In the second
 * test the real client is a member and follows a game sent by a raw host. Each step runs the
 * engine briefly so the master's syncs land before the asserts read the members' last
 * PartyInfoPacket.
 */
using System.Linq;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using UnityEngine;
using Xsolla.Core;
using Xunit;

// The host's search locks the party, its found game goes to every member, who report getting in or quitting;
// members who never got in are removed after GameConnectionTime.
public class PartyMatchmakingTests : EngineTest
{
    /// <summary>
    /// xUnit builds a new instance for each test, so the backend is reset before every test.
    /// </summary>
    public PartyMatchmakingTests() => XsollaBackend.Reset();

    private static GameInfoPacket Game(int id = 7)
    {
        var game = new GameInfoPacket { Id = id, Address = "127.0.0.1:7780", Name = "Room " + id, MaxPlayers = 10 };
        game.Properties.Set("roomMode", "CTF");
        return game;
    }

    /// <summary>
    /// Single throws if the id is absent or appears twice, so each lookup also checks that the peer
    /// is in the party exactly once.
    /// </summary>
    private static PartyPeerInfoPacket Entry(PartyMember member, int id) => member.Party.PeerPackets.Single(p => p.Id == id);

    [Fact]
    public void TheHostsFoundGameGoesToEveryMemberAndThoseWhoNeverGetInAreRemoved()
    {
        // With 4 s to connect: the game is found at about 0.1 s, three members remain at about 3.1
        // s, and a member is removed by about 4.6 s.
        new PartyMaster(gameConnectionTime: 4f);
        var client = new PartyClient("hostuser");
        client.EnterLobby();
        var bob = new PartyMember("Bob");
        var carol = new PartyMember("Carol");
        bob.Join(client.Party.Id);
        carol.Join(client.Party.Id);
        int hostId = Mst.Connection.Peer.Id;

        client.SearchStarted.Raise();
        EngineHost.Run(0.1f);
        // The client side exposes a bool, while the synced packet carries 1 or 0.
        Assert.True(client.Party.Matchmaking);
        Assert.Equal(1, bob.Party.Matchmaking);

        // The interactor joins the game it found.
        client.Interactor.ConnectTo(Game(), PlayerPrefabType.Player);
        EngineHost.Run(0.1f);
        foreach (var member in new[] { bob, carol })
        {
            Assert.Equal("127.0.0.1:7780", member.GamesFound.Single().Address);
            // The found game carries the host's party id as its "PartyId" property.
            Assert.Equal(client.Party.Id, member.GamesFound.Single().Properties.AsInt("PartyId"));
        }
        Assert.All(bob.Party.PeerPackets, p => Assert.Equal(1, p.ConnectingToGame));

        client.Party.OnConnectedToGame();
        bob.Send(OpCodes.MemberConnectedToGame, bob.Party.Id);
        Assert.Equal(1, Entry(bob, hostId).InGame);
        // Reporting in moves a member from connecting (1, 0) to in game (0, 1).
        Assert.Equal((0, 1), (Entry(bob, bob.Id).ConnectingToGame, Entry(bob, bob.Id).InGame));
        EngineHost.Run(3f);
        Assert.Equal(3, bob.Party.PeerPackets.Count);
        EngineHost.Run(1.5f);
        Assert.Equal(1, carol.Removed);
        Assert.Equal(new[] { hostId, bob.Id }, bob.Ids());
        // Once the member who never connected is gone, the party is no longer matchmaking.
        Assert.Equal(0, bob.Party.Matchmaking);

        bob.Send(OpCodes.MemberQuitGame, bob.Party.Id);
        Assert.Equal(0, Entry(bob, bob.Id).InGame);
    }

    [Fact]
    public void AMemberClientFollowsTheHostsGameAndReportsButCannotStartTheSearch()
    {
        new PartyMaster();
        var client = new PartyClient("member");
        client.EnterLobby();
        var bob = new PartyMember("Bob");
        // Joins through the client's own master connection, so the real client becomes a member of
        // the raw member's party.
        Mst.Connection.SendMessage(OpCodes.JoinPartyReq, bob.Party.Id);
        EngineHost.Run(0.1f);
        int me = Mst.Connection.Peer.Id;
        Assert.Equal(bob.Party.Id, client.Party.Id);

        client.SearchStarted.Raise();
        EngineHost.Run(0.1f);
        // A member raising the search event does not start matchmaking for the party.
        Assert.Equal(0, bob.Party.Matchmaking);

        bob.Send(OpCodes.StartMatchmaking, bob.Party.Id);
        var game = Game(12);
        // The raw host has to set PartyId itself, as a host's interactor would.
        game.Properties.Set("PartyId", bob.Party.Id);
        bob.Send(OpCodes.PartyGameFound, game);
        EngineHost.Run(0.1f);
        Assert.Equal(("127.0.0.1", (ushort)7780), (client.Interactor.Address, client.Interactor.Port));
        Assert.Equal(12, client.Interactor.GameInfo.Id);
        Assert.Equal(1, Entry(bob, me).ConnectingToGame);
        Assert.Equal(1, Entry(bob, bob.Id).ConnectingToGame);

        client.Party.OnConnectedToGame();
        EngineHost.Run(0.1f);
        Assert.Equal((0, 1), (Entry(bob, me).ConnectingToGame, Entry(bob, me).InGame));
        client.Party.OnQuitGame();
        EngineHost.Run(0.1f);
        Assert.Equal(0, Entry(bob, me).InGame);

        bob.Send(OpCodes.StopMatchmaking, bob.Party.Id);
        Assert.Equal(0, bob.Party.Matchmaking);
        // A join succeeds again once matchmaking has stopped.
        Assert.Equal(ResponseStatus.Success, new PartyMember("Dan").Join(bob.Party.Id).status);
    }
}
