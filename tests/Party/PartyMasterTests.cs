/*
 * Checks the master server's party handling through PartyMaster and PartyMember helpers, each
 * member asking or sending op codes over its socket. A new PartyMember already has a party of its
 * own with itself as host. Invite builds request text from the target id and party id joined by a
 * semicolon and returns the reply text. The tests cover a successful invite and join, the refusal
 * messages, the five-member limit, moving between parties with host hand-over, disposal of an
 * empty party, and that only the host may kick.
 */
using MasterServerToolkit.Networking;
using Xunit;

// F6 on the master: Parties creates, invites, joins, kicks and leaves; each change syncs a PartyInfoPacket.
public class PartyMasterTests : EngineTest
{
    /// <summary>
    /// A null target sends id 999, and a null partyId falls back to the sender's own party, e.g.
    /// "12;3" for target 12 in party 3.
    /// </summary>
    private static string Invite(PartyMember from, PartyMember to, int? partyId = null) =>
        from.Ask(OpCodes.PartyInviteReq, $"{to?.Id ?? 999};{partyId ?? from.Party.Id}").text;

    [Fact]
    public void TheHostInvitesAFriendWhoJoinsAndBothAreSynced()
    {
        // Each test creates its own PartyMaster before any member.
        new PartyMaster();
        var alice = new PartyMember("Alice");
        var bob = new PartyMember("Bob");
        int party = alice.Party.Id;
        Assert.Equal(alice.Id, alice.HostId());
        // CompositionChanged already reads "1" for a lone host's party.
        Assert.Equal("1", alice.Party.Properties.AsString("CompositionChanged"));

        Assert.Equal(ResponseStatus.Success, alice.Ask(OpCodes.PartyInviteReq, $"{bob.Id};{party}").status);
        // Bob receives the invite as the inviter's nickname and the party id.
        Assert.Equal(new[] { $"Alice;{party}" }, bob.Invites);

        Assert.Equal(ResponseStatus.Success, bob.Join(party).status);
        foreach (var member in new[] { alice, bob })
        {
            Assert.Equal(party, member.Party.Id);
            Assert.Equal(new[] { alice.Id, bob.Id }, member.Ids());
            Assert.Equal(alice.Id, member.HostId());
            // Members are listed in join order with the host first, so index 1 is Bob.
            Assert.Equal("Bob", member.Party.PeerPackets[1].Nickname);
            Assert.Equal("1", member.Party.Properties.AsString("CompositionChanged"));
        }
    }

    [Fact]
    public void InvitesAndJoinsAreRefusedWithTheReason()
    {
        new PartyMaster();
        var host = new PartyMember("Host");
        var friend = new PartyMember("Friend");
        // Party 77 does not exist, so an invite to it answers "Try again later" and a join answers
        // "Party not found"; an unknown target gives "Player not found".
        Assert.Equal("Try again later", Invite(host, friend, 77));
        Assert.Equal("Player not found", Invite(host, null));
        Assert.Equal("Party not found", friend.Join(77).text);

        // Matchmaking locks the party, then the host's game does.
        host.Send(OpCodes.StartMatchmaking, host.Party.Id);
        Assert.Equal(1, host.Party.Matchmaking);
        Assert.Equal("Party is Matchmaking", Invite(host, friend));
        Assert.Equal((ResponseStatus.Failed, "Party is Matchmaking"), friend.Join(host.Party.Id));
        host.Send(OpCodes.StopMatchmaking, host.Party.Id);
        // Once matchmaking stops, a member entering a game locks the party with a different reason
        // until it quits the game.
        host.Send(OpCodes.MemberConnectedToGame, host.Party.Id);
        Assert.Equal("Party is In Game", Invite(host, friend));
        host.Send(OpCodes.MemberQuitGame, host.Party.Id);

        // At most five.
        for (int i = 0; i < 4; i++)
            Assert.Equal(ResponseStatus.Success, new PartyMember("M" + i).Join(host.Party.Id).status);
        // The host plus four joiners make five members; a sixth is refused by both invite and
        // join, and friend stays alone in its own party.
        Assert.Equal(5, host.Party.PeerPackets.Count);
        Assert.Equal("Party is Full", Invite(host, friend));
        Assert.Equal("Party is Full", friend.Join(host.Party.Id).text);
        Assert.Single(friend.Party.PeerPackets);
    }

    [Fact]
    public void JoiningLeavesTheOldPartyWhichPicksANewHostOrIsDisposed()
    {
        new PartyMaster();
        var alice = new PartyMember("Alice");
        var bob = new PartyMember("Bob");
        var carol = new PartyMember("Carol");
        int bobsParty = bob.Party.Id, carolsParty = carol.Party.Id;
        // Carol joining Bob's party leaves her own party, where she was the only member.
        carol.Join(bobsParty);
        Assert.Equal(new[] { bob.Id, carol.Id }, bob.Ids());

        // Bob, the host, goes to Alice: Carol stays and becomes the host. Carol's own first party is gone.
        bob.Join(alice.Party.Id);
        Assert.Equal(new[] { alice.Id, bob.Id }, alice.Ids());
        Assert.Equal(bobsParty, carol.Party.Id);
        Assert.Equal(new[] { carol.Id }, carol.Ids());
        Assert.Equal(carol.Id, carol.HostId());
        // Bob changed parties without being removed, so his Removed count stays 0.
        Assert.Equal(0, bob.Removed);
        // Carol's first party no longer exists, so an invite into it gets "Try again later".
        Assert.Equal("Try again later", Invite(carol, alice, carolsParty));

        // Carol leaves the party she is alone in: it is disposed.
        carol.Send(OpCodes.LeavePartyReq, bobsParty);
        Assert.Equal(1, carol.Removed);
        Assert.Equal("Try again later", Invite(carol, alice, bobsParty));
    }

    [Fact]
    public void OnlyTheHostKicksAndALeavingHostHandsOver()
    {
        new PartyMaster();
        var host = new PartyMember("Host");
        var a = new PartyMember("A");
        var b = new PartyMember("B");
        int party = host.Party.Id;
        a.Join(party);
        b.Join(party);

        // A is not the host, so this kick is expected to have no effect; two engine steps let the
        // message be handled before the checks.
        a.Socket.SendMessage(OpCodes.KickPartyMemberReq, $"{party};{b.Id}");
        UnityEngine.EngineHost.Step();
        UnityEngine.EngineHost.Step();
        Assert.Equal(3, host.Party.PeerPackets.Count);
        Assert.Equal(0, b.Removed);

        host.Socket.SendMessage(OpCodes.KickPartyMemberReq, $"{party};{b.Id}");
        UnityEngine.EngineHost.Step();
        UnityEngine.EngineHost.Step();
        Assert.Equal(1, b.Removed);
        Assert.Equal(new[] { host.Id, a.Id }, a.Ids());

        // When the host leaves, A is the only member left and becomes the host.
        host.Send(OpCodes.LeavePartyReq, party);
        Assert.Equal(1, host.Removed);
        Assert.Equal(new[] { a.Id }, a.Ids());
        Assert.Equal(a.Id, a.HostId());
    }
}
