/*
 * Sets up a party master, raw party members and a real party client for the engine-hosted party
 * tests. PartyMaster starts a server whose components are wired as the master scene wires them.
 * PartyMember is a bare socket that sends party opcodes and records the syncs, invites, removals
 * and found games the master sends back. PartyClient builds the persistent client objects and a
 * lobby scene with a PartyView, then signs in, so EnterLobby can connect, sync and get a party.
 * Tests build a PartyMaster first, because the members and the client connect to its fixed port.
 */
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// The master as its scene holds it for the party: the server, the custom handlers (peer id), the Xsolla sync
// (nicknames) and Parties with its PartySettings.
public class PartyMaster
{
    /// <summary>
    /// Every member and client connects to this port, so only one master can listen at a time.
    /// </summary>
    public const int Port = 5450;
    public MasterServerBehaviour Server;

    public PartyMaster(float timeToReconnect = 3f, float gameConnectionTime = 5f)
    {
        // Each master gets its own settings instance with the test's timings.
        var settings = ScriptableObject.CreateInstance<PartySettings>();
        settings.TimeToReconnect = timeToReconnect;
        settings.GameConnectionTime = gameConnectionTime;
        MstXsolla xsolla = null;
        // Server and xsolla are used right after Build returns, so the lambda has already run by
        // then.
        EngineHost.Build(() =>
        {
            var go = new GameObject("MasterServer");
            // Autostart is off so the server starts only after the Xsolla handler below is wired.
            Server = go.AddComponent<MasterServerBehaviour>().Set("autoStart", false);
            go.AddComponent<CustomMessageHandlers>().Set("_server", Server).Set("_roomsModule", go.AddComponent<RoomsModule>())
                .Set("_handleMessages", new List<OperationCodes> { OperationCodes.InitPeerID });
            xsolla = go.AddComponent<MstXsolla>().Set("_server", Server);
            go.AddComponent<Parties>().Set("_server", Server).Set("_settings", settings);
            Object.DontDestroyOnLoad(go);
        });
        // Subscribed before StartServer so Init runs for this start.
        Server.OnServerStartedEvent += xsolla.Init; // wired in the master scene
        Server.StartServer(Port);
        // One step lets the server finish starting before anyone connects.
        EngineHost.Step();
    }

    // The master process restarts: a new server object (new GUID, peer ids and party ids from the start).
    public static PartyMaster Reboot(PartyMaster old)
    {
        old.Server.StopServer();
        // DontDestroyOnLoad does not prevent an explicit Destroy, and the step lets Unity carry
        // out the deferred destroy.
        Object.Destroy(old.Server.gameObject);
        EngineHost.Step();
        // The new master uses the default timings, not the old master's settings.
        return new PartyMaster();
    }
}

// Another player's game on this machine, seen from its master connection: sends what its PlayerParty would and
// records what the master sends it.
public class PartyMember
{
    /// <summary>
    /// A member is tied to its socket; calling Connect again reconnects it under a new peer id.
    /// </summary>
    public readonly IClientSocket Socket = new ClientSocket();
    /// <summary>
    /// Replaced whole on each sync; it stays null until the first sync, and Ids and HostId read it.
    /// </summary>
    public PartyInfoPacket Party; // the last sync
    public readonly List<string> Invites = new List<string>();
    public readonly List<GameInfoPacket> GamesFound = new List<GameInfoPacket>();
    /// <summary>
    /// Counts removal messages rather than storing them.
    /// </summary>
    public int Removed;

    public int Id => Socket.Peer.Id;

    private readonly string _nickname;

    public PartyMember(string nickname, bool initParty = true)
    {
        _nickname = nickname;
        // Handlers are registered before Connect so no message from the master is missed.
        Socket.RegisterMessageHandler(OpCodes.PartySyncMsg, m => Party = m.Deserialize(new PartyInfoPacket()));
        Socket.RegisterMessageHandler(OpCodes.PartyInvite, m => Invites.Add(m.AsString()));
        Socket.RegisterMessageHandler(OpCodes.PartyRemoveMemberMsg, m => Removed++);
        Socket.RegisterMessageHandler(OpCodes.PartyGameFound, m =>
        {
            GamesFound.Add(m.Deserialize(new GameInfoPacket()));
            // The found game arrives as a request, so the member answers it with Success.
            m.Respond(ResponseStatus.Success);
        });
        Connect();
        // With initParty false no party is requested, and Party stays null until some sync
        // arrives.
        if (initParty) Send(OpCodes.InitPartyReq);
        EngineHost.Step();
    }

    // (Re)connects to the master and syncs its Xsolla identity, as MstUserXsolla does.
    public void Connect()
    {
        Socket.Connect("127.0.0.1", PartyMaster.Port);
        // Waits up to 1 s for the socket to connect, then sends the Xsolla identity for this
        // nickname.
        EngineHost.RunUntil(() => Socket.IsConnected, 1);
        Socket.SendMessage((ushort)Opcodes.XsollaSync, $"xs-{_nickname}|{_nickname}|0");
    }

    public (ResponseStatus status, string text) Ask(ushort opCode, string data)
    {
        (ResponseStatus, string)? answer = null;
        Socket.SendMessage(opCode, data, (s, r) => answer = (s, r.AsString()));
        EngineHost.RunUntil(() => answer.HasValue, 1);
        // Gives Timeout and empty text if no answer comes within 1 s.
        return answer ?? (ResponseStatus.Timeout, "");
    }

    public (ResponseStatus status, string text) Join(int partyId)
    {
        (ResponseStatus, string)? answer = null;
        // Sends the party id as an int and waits for the join response.
        Socket.SendMessage(OpCodes.JoinPartyReq, partyId, (s, r) => answer = (s, r.AsString()));
        EngineHost.RunUntil(() => answer.HasValue, 1);
        return answer ?? (ResponseStatus.Timeout, "");
    }

    public void Send(ushort opCode, int? data = null)
    {
        if (data.HasValue) Socket.SendMessage(opCode, data.Value);
        else Socket.SendMessage(opCode);
        // Tests read the synced Party right after Send, so the round trip must finish within these
        // two steps.
        EngineHost.Step();
        EngineHost.Step();
    }

    public void Send(ushort opCode, ISerializablePacket packet)
    {
        Socket.SendMessage(opCode, packet);
        EngineHost.Step();
        EngineHost.Step();
    }

    /// <summary>
    /// Keeps the order of PeerPackets, which the tests assert on.
    /// </summary>
    public List<int> Ids() => Party.PeerPackets.ConvertAll(p => p.Id);
    public int HostId() => Party.PeerPackets.Find(p => p.IsHost == 1).Id;
}

// The local player's client as the boot scene holds it: the NetworkManager with its starter, the persistent master
// objects (connector, version validator, user id, Xsolla sync, interactor, Auth, PlayerParty) and the lobby (party
// scene) with its PartyView of player slots.
public class PartyClient
{
    public const string Lobby = "Lobby", Boot = "Boot";
    public PlayerParty Party;
    public ClientMasterInteractor Interactor;
    /// <summary>
    /// These events are created before Build because the lambda passes them to the components.
    /// </summary>
    public GameEvent Synced, ServerFound, SearchStarted, SearchStopped;
    public PartyView View;
    public readonly List<PartyPlayerView> Slots = new List<PartyPlayerView>();

    public PartyClient(string username = "host")
    {
        // The boot scene is empty, and loading the lobby builds the party panel.
        EngineHost.RegisterScene(Boot, () => { });
        EngineHost.RegisterScene(Lobby, BuildLobby);
        Synced = Event("PartySynced");
        ServerFound = Event("ServerFound");
        SearchStarted = Event("ServerSearchStarted");
        SearchStopped = Event("ServerSearchStopped");
        // An empty mode list is all the interactor is given.
        var modes = ScriptableObject.CreateInstance<AllGameModes>().Set("_gameModes", new List<GameModeInfo>());
        EngineHost.Build(() =>
        {
            var net = new GameObject("NetworkManager");
            net.AddComponent<NetworkManager>();
            net.AddComponent<UnityTransport>();
            net.AddComponent<NetworkStarter>();
            // The network manager and master objects survive the lobby load because they are
            // marked DontDestroyOnLoad.
            Object.DontDestroyOnLoad(net);

            var go = new GameObject("MasterConnection");
            Object.DontDestroyOnLoad(go);
            // The connector does not connect on start, so nothing reaches the master until
            // EnterLobby.
            var connector = go.AddComponent<ClientToMasterConnector>().Set("serverPort", PartyMaster.Port).Set("connectOnStart", false);
            var validator = go.AddComponent<GameVersionValidator>();
            var userId = go.AddComponent<MstUserID>().Set("_masterConnector", connector).Set("_mstUserIdChanged", Event("MstUserIdChanged"));
            var xsolla = go.AddComponent<MstUserXsolla>().Set("_masterConnector", connector).Set("_mstXsollaLoginHappened", Event("MstXsollaLogin"));
            Interactor = go.AddComponent<ClientMasterInteractor>().Set("_masterConnector", connector).Set("_versionValidator", validator)
                .Set("_mstUserId", userId).Set("_bootScene", Boot).Set("_startScene", Lobby).Set("_allModes", modes)
                .Set("_serverSearchStarted", SearchStarted).Set("_serverSearchStopped", SearchStopped)
                .Set("_serverFound", ServerFound).Set("_masterConnectionClosed", Event("MasterConnectionClosed"));
            go.AddComponent<Auth>().Set("_loginHappened", Event("LoginHappened")).Set("_authInitialized", Event("AuthInitialized"))
                .Set("_logoutHappened", Event("LogoutHappened")).Set("_attributesRefreshed", Event("AttributesRefreshed"));
            Party = go.AddComponent<PlayerParty>().Set("_bootScene", Boot).Set("_partyScene", Lobby).Set("_mstUserId", userId)
                .Set("_mstUserXsolla", xsolla).Set("_partyIdChanged", Event("PartyIdChanged")).Set("_partyHostChanged", Event("PartyHostChanged"))
                .Set("_partySynced", Synced).Set("_partySceneLoaded", Event("PartySceneLoaded"));
            go.AddComponent<PlayerNotifier>();
            go.AddComponent<Friends>();
            // The boot scene hands the interactor's search and game events on to the party.
            var receiver = go.AddComponent<EventsReceiver>().Set("_eventsToListen", new List<GameEvent> { SearchStarted, SearchStopped, ServerFound });
            // The interactor's search and game events reach PlayerParty through this receiver,
            // which matches them to persistent listeners by event name.
            foreach (var (e, method) in new[] { (SearchStarted, nameof(PlayerParty.OnMatchmakingStarted)),
                (SearchStopped, nameof(PlayerParty.OnMatchmakingStopped)), (ServerFound, nameof(PlayerParty.OnGameFound)) })
            {
                var call = new UnityEvent();
                call.AddPersistentListener(Party, method);
                receiver.UnityEvents.Add(new EventsReceiver.UnityGameEvent { Name = e.name, Event = call });
            }
        });
        // The login section signs the user in and hands on to Auth.LogIn.
        Xsolla.Auth.XsollaAuth.SignIn(username, "secret", null, null);
        Auth.Instance.LogIn();
        // Waits up to 2 s for Auth to initialize.
        EngineHost.RunUntil(() => Auth.Instance.Initialized, 2);
    }

    public static GameEvent Event(string name)
    {
        var e = ScriptableObject.CreateInstance<GameEvent>();
        e.name = name;
        return e;
    }

    // The lobby scene: a party panel with five player slots; PartySynced and the party scene event refresh it.
    private void BuildLobby()
    {
        // Cleared so that reloading the lobby does not keep views from the scene that was
        // unloaded.
        Slots.Clear();
        var panel = new GameObject("PartyPanel");
        // One slot for each of the party's MaxPlayers; the tests fill five.
        for (int i = 0; i < global::Party.MaxPlayers; i++)
        {
            var slot = new GameObject("Slot" + i);
            slot.transform.SetParent(panel.transform);
            var kick = new GameObject("Kick").AddComponent<Button>();
            kick.transform.SetParent(slot.transform);
            var view = slot.AddComponent<PartyPlayerView>().Set("_nickView", slot.AddComponent<TMPro.TextMeshProUGUI>())
                .Set("_reconnectionIndicator", new GameObject("Reconnecting").AddComponent<Image>())
                .Set("_hostIndicator", new GameObject("Host").AddComponent<Image>()).Set("_kickBtn", kick);
            kick.onClick.AddPersistentListener(view, nameof(PartyPlayerView.OnKickBtnPressed));
            // Slots start hidden; the view shows one for each party member on sync.
            slot.SetActive(false);
            Slots.Add(view);
        }
        // The view gets a copy, so later changes to Slots do not reach the view.
        View = panel.AddComponent<PartyView>().Set("_views", new List<PartyPlayerView>(Slots));
        var receiver = panel.AddComponent<EventsReceiver>().Set("_eventsToListen", new List<GameEvent> { Synced });
        var call = new UnityEvent();
        // The panel refreshes only when PlayerParty raises the synced event.
        call.AddPersistentListener(View, nameof(PartyView.OnPlayerPartySynced));
        receiver.UnityEvents.Add(new EventsReceiver.UnityGameEvent { Name = Synced.name, Event = call });
    }

    // The lobby loads: the interactor connects to the master, the user id and Xsolla sync follow, then the party.
    public void EnterLobby()
    {
        EngineHost.Step();
        SceneManager.LoadScene(Lobby);
        // Waits up to 6 s for connection, user id and Xsolla sync, and the party, then one more
        // step so the lobby view has refreshed.
        EngineHost.RunUntil(() => Party.Initialized, 6);
        EngineHost.Step();
    }

    // The local player's notification viewer with the party invitation popup ("# invites you", OK joins).
    public NotificationViewer InviteViewer()
    {
        // The popup's text comes from the invitation handler rather than the message.
        var popup = SocialClient.ViewPrefab("PartyInvitePopup", 5f).Set("_useTextFromMsg", false);
        var text = popup.Get<TMPro.TMP_Text>("_textView");
        text.text = "# invites you to the party";
        // The handler replaces "#" with the inviter's nickname, giving for example "Bob invites
        // you to the party".
        var handler = popup.gameObject.AddComponent<PartyInvitationHandler>().Set("_view", popup).Set("_text", text).Set("_symbol", "#");
        popup.Initialized.AddPersistentListener(handler, nameof(PartyInvitationHandler.OnViewInitialized));
        var ok = new GameObject("OK").AddComponent<Button>();
        ok.transform.SetParent(popup.transform);
        // Pressing OK on the invitation is what sends the join.
        ok.onClick.AddPersistentListener(popup, nameof(NotificationView.OKBtnPressed));
        var types = new List<NotificationViewer.NotificationType>
        {
            new NotificationViewer.NotificationType { Code = (OperationCodes)SocialClient.TextNotice, View = SocialClient.ViewPrefab("TextPopup", 5f) },
            new NotificationViewer.NotificationType { Code = (OperationCodes)OpCodes.PartyInvite, View = popup }
        };
        NotificationViewer viewer = null;
        var player = SocialClient.LobbyPlayer();
        EngineHost.Build(() =>
        {
            var go = new GameObject("Notifications");
            viewer = go.AddComponent<NotificationViewer>().Set("_player", player).Set("_followPoint", new GameObject("Show").transform)
                .Set("_hidePoint", new GameObject("Hide").transform).Set("_notificationTypes", types);
        });
        // One step so the viewer is initialized before the test sends an invite.
        EngineHost.Step();
        return viewer;
    }

    /// <summary>
    /// Reads the text field of a slot as the panel shows it.
    /// </summary>
    public string Nick(int slot) => Slots[slot].Get<TMPro.TMP_Text>("_nickView").text;
    public Button Kick(int slot) => Slots[slot].Get<Button>("_kickBtn");
}
