/*
 * Drives a real client's PlayerParty and lobby panel against a live master and raw members. It
 * covers getting a party on entering the lobby, how the panel shows members and kick buttons, and
 * kicking from a slot. It also covers accepting an invitation from the popup, getting a new party
 * after leaving, and the failure notices shown for a join or a friend invite. Failures are read
 * from the notification viewer's shown text.
 */
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using UnityEngine;
using Xsolla.Core;
using Xunit;

// F6 on the client: PlayerParty asks for a party once connected and synced in the lobby, the PartyView shows it,
// the host kicks from a slot, an invitation popup joins another party, leaving or removal gets a fresh one.
public class PlayerPartyTests : EngineTest
{
    public PlayerPartyTests() => XsollaBackend.Reset();

    [Fact]
    public void TheLobbyGetsAPartyAndItsHostKicksAMemberFromThePanel()
    {
        new PartyMaster();
        var client = new PartyClient("hostuser");
        client.EnterLobby();
        Assert.True(client.Party.IsHost);
        Assert.Equal("hostuser", client.Nick(0));
        // The panel shows only the host's slot at first.
        Assert.False(client.Slots[1].gameObject.activeSelf);

        var bob = new PartyMember("Bob");
        bob.Join(client.Party.Id);
        EngineHost.Step();
        Assert.Equal(2, client.Party.PlayersCount);
        Assert.Equal("Bob", client.Nick(1));
        // The host cannot kick itself, so only other members' slots have an active kick button.
        Assert.False(client.Kick(0).interactable); // not oneself, the host
        Assert.True(client.Kick(1).interactable);

        client.Kick(1).onClick.Invoke();
        // A kick counts as a removal message on the kicked member and hides its slot on the host's
        // panel.
        EngineHost.Run(0.1f);
        Assert.Equal(1, bob.Removed);
        Assert.Equal(1, client.Party.PlayersCount);
        Assert.False(client.Slots[1].gameObject.activeSelf);
    }

    [Fact]
    public void AnInvitationPopupJoinsThePartyAndLeavingGetsAFreshOne()
    {
        new PartyMaster();
        var client = new PartyClient("guest");
        client.EnterLobby();
        var viewer = client.InviteViewer();
        int ownParty = client.Party.Id;
        var bob = new PartyMember("Bob");

        // The invite request names the target's peer id and the party to join, separated by ";".
        Assert.Equal(ResponseStatus.Success, bob.Ask(OpCodes.PartyInviteReq, $"{Mst.Connection.Peer.Id};{bob.Party.Id}").status);
        EngineHost.Step();
        var popup = SocialClient.Shown(viewer);
        Assert.Equal("Bob invites you to the party", SocialClient.ShownText(viewer));
        SocialClient.Click(popup, "OK");
        EngineHost.Run(0.1f);
        Assert.Equal(bob.Party.Id, client.Party.Id);
        Assert.False(client.Party.IsHost);
        // A joining client is listed after the party's host.
        Assert.Equal(new[] { bob.Id, Mst.Connection.Peer.Id }, bob.Ids());
        Assert.False(client.Kick(0).interactable);
        // A client that is not host gets no kick button for any slot.
        Assert.False(client.Kick(1).interactable);

        // In a party of two, another invitation is not shown.
        var carol = new PartyMember("Carol");
        carol.Ask(OpCodes.PartyInviteReq, $"{Mst.Connection.Peer.Id};{carol.Party.Id}");
        // Runs long enough that a delayed popup would have appeared.
        EngineHost.Run(6f);
        Assert.Null(SocialClient.Shown(viewer));

        // Leave from the panel: the master removes and tells the client, which asks for a party of its own.
        client.View.OnLeaveBtnPressed();
        EngineHost.Run(0.1f);
        Assert.Equal(new[] { bob.Id }, bob.Ids());
        Assert.True(client.Party.Initialized);
        // The new party differs from both the client's first party and the one it left.
        Assert.NotEqual(ownParty, client.Party.Id);
        Assert.NotEqual(bob.Party.Id, client.Party.Id);
        Assert.True(client.Party.IsHost);
    }

    [Fact]
    public void AFailedJoinFromThePopupIsNotified()
    {
        new PartyMaster();
        var client = new PartyClient("guest");
        client.EnterLobby();
        var viewer = client.InviteViewer();
        var bob = new PartyMember("Bob");
        bob.Ask(OpCodes.PartyInviteReq, $"{Mst.Connection.Peer.Id};{bob.Party.Id}");
        EngineHost.Step();
        // Matchmaking starts after the invite is shown but before OK is pressed, so the join is
        // refused.
        bob.Send(OpCodes.StartMatchmaking, bob.Party.Id);
        SocialClient.Click(SocialClient.Shown(viewer), "OK");
        EngineHost.Run(6f);
        Assert.Equal("Couldn't join. Party is Matchmaking", SocialClient.ShownText(viewer));
        // A refused join leaves the client in its own party.
        Assert.NotEqual(bob.Party.Id, client.Party.Id);
    }

    // The lobby's friends tab: one row with its invite button.
    private static FriendView FriendRow()
    {
        FriendsTab tab = null;
        FriendView row = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("AddedTab");
            var rowGo = new GameObject("Friend0");
            rowGo.transform.SetParent(go.transform);
            var invite = new GameObject("Invite").AddComponent<UnityEngine.UI.Button>();
            row = rowGo.AddComponent<FriendView>().Set("_nickname", rowGo.AddComponent<TMPro.TextMeshPro>())
                .Set("_onlineState", rowGo.AddComponent<UnityEngine.UI.Image>()).Set("_inviteBtn", invite);
            invite.onClick.AddPersistentListener(row, nameof(FriendView.InviteToPlay));
            tab = go.AddComponent<FriendsTab>().Set("_type", FriendsTab.TabType.Added)
                .Set("_views", new System.Collections.Generic.List<FriendView> { row });
            // The tab's events are set before Activate runs.
            tab.Activated = new UnityEngine.Events.UnityEvent();
            tab.Deactivated = new UnityEngine.Events.UnityEvent();
        });
        tab.Activate();
        tab.Refresh();
        // The delay gives the tab time to fetch and show its friend row.
        EngineHost.Run(0.2f);
        return row;
    }

    [Fact]
    public void TheHostInvitesAnOnlineFriendFromTheFriendsTabAndFailuresAreNotified()
    {
        // The two accounts are made mutual friends so the tab lists the friend.
        var me = XsollaBackend.Register("hostuser", "secret");
        var friend = XsollaBackend.Register("bob", "pw");
        me.Friends.Add(friend.Id);
        friend.Friends.Add(me.Id);
        new PartyMaster();
        var client = new PartyClient("hostuser");
        client.EnterLobby();
        var viewer = client.InviteViewer();
        var bob = new PartyMember("bob");
        // The presence attribute carries the friend's peer id after "|", and the invite goes to
        // that peer.
        XsollaBackend.SetAttribute(friend.Id, "PresenceInfo", $"2026-12-10T10:00:00Z|{bob.Id}", true);
        var row = FriendRow();
        var invite = row.Get<UnityEngine.UI.Button>("_inviteBtn");

        invite.onClick.Invoke();
        EngineHost.Run(0.2f);
        // The invite that arrives names the inviter and its party id, separated by ";".
        Assert.Equal(new[] { $"hostuser;{client.Party.Id}" }, bob.Invites);

        bob.Socket.Close();
        EngineHost.Step();
        invite.onClick.Invoke();
        EngineHost.Run(0.2f);
        Assert.Equal("Couldn't invite. Player not found", SocialClient.ShownText(viewer));
        // Waits out the failure notice so the next one is shown on its own.
        EngineHost.Run(6f);

        // Four joins plus the host give five members, and the party reports itself full.
        for (int i = 0; i < 4; i++) new PartyMember("M" + i).Join(client.Party.Id);
        EngineHost.Step();
        Assert.True(client.Party.IsFull);
        invite.onClick.Invoke();
        EngineHost.Run(0.2f);
        Assert.Equal("Couldn't invite. Party is full", SocialClient.ShownText(viewer));
    }
}
