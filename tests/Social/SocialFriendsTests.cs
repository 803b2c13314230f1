/*
 * Runs friend requests and the friends tabs end to end against a master server on a loopback port.
 * The constructor resets the fake Xsolla backend, registers two accounts and opens two client
 * sockets. Tests swap Mst.Client.Connection so that Alice's actions leave through her socket while
 * everything else uses Bob's. The request tests follow one order: Alice signs in and holds the
 * button in a match, the network shuts down, Bob signs in, and only then is a lobby viewer built
 * to show what arrived. Assertions read both accounts' Friends, Incoming and Outgoing sets and the
 * popup being shown.
 */
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using UnityEngine;
using UnityEngine.UI;
using Xsolla.Core;
using Xunit;

// A friend request goes from the player card through the master to the target's popup; the friends tab lists
// added and pending friends with presence resolved through the PresenceInfo attribute and the master.
// This process plays the master, the game server, Bob's client (this Mst.Connection) and, while she acts, Alice's.
public class SocialFriendsTests : EngineTest
{
    /// <summary>
    /// Both client sockets connect to this port on 127.0.0.1.
    /// </summary>
    private const int MasterPort = 5340;
    private readonly MasterServerBehaviour _master;
    private readonly IClientSocket _bobSocket, _aliceSocket;
    private readonly SocialClient _client;
    private readonly XsollaAccount _alice, _bob;

    public SocialFriendsTests()
    {
        // xUnit builds one instance per test, so every test starts from a reset backend with fresh
        // accounts.
        XsollaBackend.Reset();
        _alice = XsollaBackend.Register("alice", "pw");
        _bob = XsollaBackend.Register("bob", "pw");
        MasterServerBehaviour master = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Master");
            // With autostart off, the server starts only when StartServer is called with the
            // test's port.
            master = go.AddComponent<MasterServerBehaviour>().Set("autoStart", false);
            // The custom handlers cover only the friend-request and presence-update operation
            // codes.
            go.AddComponent<CustomMessageHandlers>().Set("_server", master).Set("_roomsModule", go.AddComponent<RoomsModule>())
                .Set("_handleMessages", new List<OperationCodes> { OperationCodes.FriendRequest, OperationCodes.UpdatePresence });
        });
        _master = master;
        _master.StartServer(MasterPort);
        EngineHost.Step();
        // Bob's socket is the shared Mst.Connection; Alice's is a separate ClientSocket.
        _bobSocket = Mst.Connection.Connect("127.0.0.1", MasterPort);
        _aliceSocket = new ClientSocket().Connect("127.0.0.1", MasterPort);
        // Runs the engine until both sockets report connected.
        EngineHost.RunUntil(() => _bobSocket.IsConnected && _aliceSocket.IsConnected, 1);
        _client = new SocialClient();
    }

    // In a match, Alice holds Add Friend on Bob's card; her client checks, invites and asks the master to tell Bob.
    private AddFriendButton AliceOpensBobsCard(bool bobAnonymous = false)
    {
        var world = new SocialWorld();
        var alice = world.Join(_alice);
        var bob = world.Join(_bob);
        // Bob's card carries his socket's peer id on the master, along with the anonymous flag
        // that one test sets.
        bob.Network.NetworkMstUserID.Value = _bobSocket.Peer.Id;
        bob.Network.NetworkAnonymous.Value = bobAnonymous;
        var timerView = new GameObject("Timer").AddComponent<TMPro.TextMeshPro>();
        var button = SocialWorld.Button<AddFriendButton>("AddFriend").Set("_timer", 2f).Set("_timerView", timerView);
        button.Init(alice, bob);
        // Recomputes whether the button is hidden from the state of both players at this point, so
        // signing in must happen before this call.
        button.UpdateInteractableState();
        return button;
    }

    private void AliceSendsRequest()
    {
        _client.SignIn("alice");
        var button = AliceOpensBobsCard();
        // Only the hold runs on Alice's connection; restoring Bob's right after means later
        // traffic arrives on his side.
        Mst.Client.Connection = _aliceSocket;
        SocialWorld.Hold(button);
        Mst.Client.Connection = _bobSocket;
        // Alice signs out and Bob signs in after the network shuts down, so the viewer each test
        // builds next belongs to Bob.
        NetworkManagerShutdown();
        _client.SignOut();
        _client.SignIn("bob");
    }

    private static void NetworkManagerShutdown()
    {
        Unity.Netcode.NetworkManager.Singleton.Shutdown(); // back to the lobby
        EngineHost.Step();
    }

    [Fact]
    public void BobSeesAlicesRequestAsAPopupAndAccepts()
    {
        AliceSendsRequest();
        // The 5 s timeout outlasts the 1 s run below, so the popup closing must come from the OK
        // click.
        var viewer = _client.Viewer(SocialClient.LobbyPlayer(), SocialClient.FriendRequestPrefab(timeout: 5f));
        EngineHost.Step();

        var popup = SocialClient.Shown(viewer);
        Assert.Equal("alice wants to be your friend", SocialClient.ShownText(viewer));
        Assert.Contains(_alice.Id, _bob.Incoming);
        SocialClient.Click(popup, "OK");

        // Accepting makes each account appear in the other's friends list.
        Assert.Contains(_bob.Id, _alice.Friends);
        Assert.Contains(_alice.Id, _bob.Friends);
        EngineHost.Run(1f);
        Assert.Null(SocialClient.Shown(viewer));
    }

    [Fact]
    public void APopupLeftToTimeOutDeniesTheRequest()
    {
        AliceSendsRequest();
        // The 2 s timeout lapses within the 3 s run. The request is expected to be denied,
        // clearing both Incoming and Outgoing and making no friendship.
        var viewer = _client.Viewer(SocialClient.LobbyPlayer(), SocialClient.FriendRequestPrefab(timeout: 2f));
        EngineHost.Run(3f);

        Assert.Null(SocialClient.Shown(viewer));
        Assert.Empty(_bob.Incoming);
        Assert.Empty(_alice.Outgoing);
        Assert.DoesNotContain(_bob.Id, _alice.Friends);
    }

    [Fact]
    public void ARequestTheViewerHasNoPopupForDoesNotHoldBackLaterNotices()
    {
        AliceSendsRequest();
        // This viewer has no friend-request prefab, so Alice's pending request has nothing to show
        // it. The test checks that the request does not stop the next notice from being shown.
        var viewer = _client.Viewer(SocialClient.LobbyPlayer());
        EngineHost.Step();

        PlayerNotifier.AddNotification("Welcome back");
        EngineHost.Step();
        Assert.Equal("Welcome back", SocialClient.ShownText(viewer));
    }

    [Fact]
    public void AddFriendShowsOnlyForTwoLoggedInPlayersAndNotForAFriend()
    {
        // The first card is opened before anyone has signed in.
        Assert.True(AliceOpensBobsCard().Hidden); // Alice is not logged in
        NetworkManagerShutdown();
        _client.SignIn("alice");
        // A signed-in Alice still gets a hidden button when Bob is anonymous.
        Assert.True(AliceOpensBobsCard(bobAnonymous: true).Hidden);
        NetworkManagerShutdown();

        // Once the two are mutual friends, the button shows, but holding it sends nothing:
        // Outgoing stays empty and no popup appears within 0.5 s.
        _alice.Friends.Add(_bob.Id);
        _bob.Friends.Add(_alice.Id);
        var button = AliceOpensBobsCard();
        Assert.False(button.Hidden);
        Mst.Client.Connection = _aliceSocket;
        SocialWorld.Hold(button);
        Mst.Client.Connection = _bobSocket;
        NetworkManagerShutdown();
        var viewer = _client.Viewer(SocialClient.LobbyPlayer(), SocialClient.FriendRequestPrefab());
        EngineHost.Run(0.5f);

        Assert.Empty(_alice.Outgoing);
        Assert.Null(SocialClient.Shown(viewer)); // no request reached Bob
    }

    [Fact]
    public void TheFriendsTabsListAddedWithPresenceAndPendingToAcceptOrRemove()
    {
        // Alice and Dave become mutual friends of Bob, while Carol only has a pending request to
        // him.
        var carol = XsollaBackend.Register("carol", "pw");
        var dave = XsollaBackend.Register("dave", "pw");
        foreach (var friend in new[] { _alice, dave })
        {
            _bob.Friends.Add(friend.Id);
            friend.Friends.Add(_bob.Id);
        }
        carol.Outgoing.Add(_bob.Id);
        _bob.Incoming.Add(carol.Id);
        // Alice is connected to the master with the login her PresenceInfo names; Dave's PresenceInfo is stale.
        XsollaBackend.SetAttribute(_alice.Id, "PresenceInfo", $"2026-12-10T10:00:00Z|{_aliceSocket.Peer.Id}", true);
        _master.GetPeer(_aliceSocket.Peer.Id).LastLogin = "2026-12-10T10:00:00Z";
        XsollaBackend.SetAttribute(dave.Id, "PresenceInfo", $"2026-12-01T10:00:00Z|{_aliceSocket.Peer.Id}", true);
        _client.SignIn("bob");

        // Three rows for two friends leave the third row hidden; two rows for one request leave
        // the second hidden.
        var added = Tab(FriendsTab.TabType.Added, 3);
        var pending = Tab(FriendsTab.TabType.Pending, 2);
        added.Activate();
        added.Refresh();
        pending.Activate();
        pending.Refresh();
        // Each tab is activated and then refreshed, and 0.5 s lets the presence replies from the
        // master arrive.
        EngineHost.Run(0.5f);

        var views = added.Get<List<FriendView>>("_views");
        Assert.Equal("alice", Nick(views[0]));
        Assert.Equal(Color.green, views[0].Get<Image>("_onlineState").color);
        Assert.Equal("dave", Nick(views[1]));
        Assert.Equal(Color.gray, views[1].Get<Image>("_onlineState").color);
        Assert.False(views[2].gameObject.activeSelf);
        var requests = pending.Get<List<FriendView>>("_views");
        Assert.Equal("carol", Nick(requests[0]));
        Assert.False(requests[1].gameObject.activeSelf);

        // Accepting moves Carol into Bob's friends and removing drops Dave, and both rows are
        // expected to hide.
        requests[0].AcceptFriendInvite();
        views[1].RemoveFromFriends();

        Assert.Contains(carol.Id, _bob.Friends);
        Assert.DoesNotContain(dave.Id, _bob.Friends);
        Assert.False(requests[0].gameObject.activeSelf);
        Assert.False(views[1].gameObject.activeSelf);
    }

    private static string Nick(FriendView view) => view.Get<TMPro.TMP_Text>("_nickname").text;

    /// <summary>
    /// Each row gets a nickname text, an online-state image and the green and gray colours. The tab
    /// receives the rows in creation order, which is the order the assertions index.
    /// </summary>
    private static FriendsTab Tab(FriendsTab.TabType type, int rows)
    {
        FriendsTab tab = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject(type + "Tab");
            var views = new List<FriendView>();
            for (int i = 0; i < rows; i++)
            {
                var row = new GameObject("Friend" + i);
                row.transform.SetParent(go.transform);
                views.Add(row.AddComponent<FriendView>().Set("_nickname", row.AddComponent<TMPro.TextMeshPro>())
                    .Set("_onlineState", row.AddComponent<Image>()).Set("_onlineColor", Color.green).Set("_offlineColor", Color.gray));
            }
            tab = go.AddComponent<FriendsTab>().Set("_type", type).Set("_views", views);
            // The tab is given new, empty activation events.
            tab.Activated = new UnityEngine.Events.UnityEvent();
            tab.Deactivated = new UnityEngine.Events.UnityEvent();
        });
        return tab;
    }
}
