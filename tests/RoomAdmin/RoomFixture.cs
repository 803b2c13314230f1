/*
 * Builds, inside one test process, the pieces a room needs. These are a master with a rooms module
 * and a handler for join-code requests, and a game server object whose components register the
 * room from the Mst.Args arguments and start the CTF mode. A client can be added with its own
 * NetworkManager, master interactor and admin panel. The constructor only waits until the mode has
 * created its ClientServerInteractor, so tests call RunUntilSpawned before using networked state.
 * Join and Leave connect and drop remote clients on the server's transport, and client-side
 * actions are framed by View(client.Net) and AsServer().
 */
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.UI;

// A room as the game holds it: the master (rooms + custom handlers) on this machine, the game server object
// (NetworkManager, ServerRegister, DedicatedServer, Game, RoomAdmin) that registers the room and starts the mode,
// and a client's view (its own NetworkManager, master interactor and admin panel).
public class RoomFixture
{
    /// <summary>
    /// StartServer and Mst.Connection both use this port, so the master and the game server meet on
    /// this machine.
    /// </summary>
    public const int MasterPort = 5310;
    /// <summary>
    /// The empty scene registered in the constructor is handed to DedicatedServer, and the
    /// registration test expects it to be the active scene once the mode runs.
    /// </summary>
    public const string CommonRoomScene = "CommonRoom";

    public RoomController Room;
    public RoomsModule Rooms;
    public NetworkManager ServerNet;
    public UnityTransport Transport;
    public DedicatedServer Server;
    public Game Game;
    public RoomAdmin Admin;
    public GameModeInfo ServerInfo;
    public GameEvent InteractorAvailable;
    /// <summary>
    /// Both properties go through Game.GameMode and throw until a mode exists. That is why the
    /// constructor's wait condition checks GameMode before Csi.
    /// </summary>
    public ClientServerInteractor Csi => Game.GameMode.ClientServerInteractor;
    public AdminPanelServer PanelServer => Csi.AdminPanelServer;

    /// <summary>
    /// The 10 required players set here become the room's MaxConnections in the registration test,
    /// split as 5|5 across teams. Client copies are created with no states.
    /// </summary>
    public static GameModeInfo ModeInfo(params State[] states)
    {
        var info = ScriptableObject.CreateInstance<GameModeInfo>()
            .Set("_mode", GameMode.Modes.CTF).Set("_requiredPlayers", 10).Set("_inRoomWaitingTime", 60f)
            .Set("_timeForFirstPreparation", 10f).Set("_timeForRound", 120f).Set("_timeForRoundEnd", 5f)
            .Set("_pointsToWin", 3).Set("_hitCount", 1).Set("_fireRate", 10.5f);
        info.States.AddRange(states);
        return info;
    }

    // Master on this machine, a room registered on it, and the game server running the mode in that room.
    public RoomFixture(bool isPublic = false, string roomName = "Server 1a2b3c4", GameObject playerTemplate = null)
    {
        // master is assigned inside the Build callback but used after it, so it is declared
        // outside the lambda.
        GameObject master = null;
        EngineHost.Build(() =>
        {
            master = new GameObject("Master");
            // autoStart is off so the master starts only on the explicit StartServer call below,
            // on MasterPort.
            var server = master.AddComponent<MasterServerBehaviour>().Set("autoStart", false);
            Rooms = master.AddComponent<RoomsModule>();
            // The custom handlers answer only GenerateJoinCode, the request a private room's code
            // comes from.
            master.AddComponent<CustomMessageHandlers>().Set("_server", server).Set("_roomsModule", Rooms)
                .Set("_handleMessages", new List<OperationCodes> { OperationCodes.GenerateJoinCode });
        });
        master.GetComponent<MasterServerBehaviour>().StartServer(MasterPort);
        EngineHost.Step();
        Mst.Connection.Connect("127.0.0.1", MasterPort);
        // The connection must be open before the game server is built, since that server registers
        // its room with the master.
        EngineHost.RunUntil(() => Mst.Connection.IsConnected, 1);

        // Keeps the master alive when the game server loads the CommonRoom scene.
        Object.DontDestroyOnLoad(master);
        Mst.Args.Set(Mst.Args.Names.RoomName, roomName);
        Mst.Args.Set(Mst.Args.Names.RoomMode, "CTF");
        // Private is the default; a public room leaves the flag unset rather than setting it to
        // false.
        if (!isPublic) Mst.Args.Set(Mst.Args.Names.RoomIsPrivate, true);
        // The scene builder does nothing, because the fixture's objects are kept across the load.
        EngineHost.RegisterScene(CommonRoomScene, () => { });

        // The server's mode runs only a WaitingForPlayers state.
        ServerInfo = ModeInfo(ScriptableObject.CreateInstance<WaitingForPlayers>());
        InteractorAvailable = ScriptableObject.CreateInstance<GameEvent>();
        InteractorAvailable.name = "InteractorAvailable";

        // Callers may pass their own player prefab; otherwise a bare networked stub is used for
        // spawning.
        if (playerTemplate == null)
        {
            playerTemplate = EngineHost.CreatePrefab("NetworkPlayerStub");
            playerTemplate.AddComponent<NetworkObject>();
        }
        var csiTemplate = EngineHost.CreatePrefab("ClientServerInteractor");
        csiTemplate.AddComponent<NetworkObject>();
        // The interactor prefab carries the admin panel, concede voting, map voting and tag
        // spawner on one object. It raises InteractorAvailable, the event wired to RoomAdmin
        // further down.
        csiTemplate.AddComponent<ClientServerInteractor>()
            .Set("_adminPanelServer", csiTemplate.AddComponent<AdminPanelServer>())
            .Set("_concedeVoting", csiTemplate.AddComponent<ConcedeVoting>())
            .Set("_mapVotingServer", csiTemplate.AddComponent<MapVotingServer>())
            .Set("_tokenSpawner", csiTemplate.AddComponent<TagSpawner>())
            .Set("_interactorAvailableEvent", InteractorAvailable)
            .Set("_interactorInitializedEvent", ScriptableObject.CreateInstance<GameEvent>())
            .Set("_playerTemplate", playerTemplate);
        // The mode prefab points at the interactor prefab and at ServerInfo, and ServerInfo then
        // points back through _template. The info therefore has to exist first so the two can
        // reference each other.
        var modeTemplate = EngineHost.CreatePrefab("CTF");
        modeTemplate.AddComponent<TeamDistributor>();
        modeTemplate.AddComponent<GameModeCTF>().Set("_clientServerInteractorTemplate", csiTemplate.GetComponent<ClientServerInteractor>())
            .Set("_modeInfo", ServerInfo);
        ServerInfo.Set("_template", modeTemplate.GetComponent<GameModeCTF>());

        var gameScenes = ScriptableObject.CreateInstance<GameScenes>();
        // This AllGameModes lists only ServerInfo, and the same instance is shared by
        // ServerRegister and Game.
        var allModes = ScriptableObject.CreateInstance<AllGameModes>().Set("_gameModes", new List<GameModeInfo> { ServerInfo });
        EngineHost.Build(() =>
        {
            var go = new GameObject("GameServer");
            ServerNet = go.AddComponent<NetworkManager>();
            Transport = go.AddComponent<UnityTransport>();
            Object.DontDestroyOnLoad(go); // as NGO keeps its NetworkManager object across scene loads
            // connectOnStart is off because the master connection was already opened above.
            go.AddComponent<ClientToMasterConnector>().Set("connectOnStart", false);
            go.AddComponent<GameVersionValidator>();
            Server = go.AddComponent<DedicatedServer>().Set("_commonRoomScene", CommonRoomScene).Set("_ownerJoinTimeLimit", 30f);
            var register = go.AddComponent<ServerRegister>().Set("_server", Server).Set("_allModes", allModes);
            go.AddComponent<CustomLayoutServer>().Set("_gameScenes", gameScenes);
            Game = go.AddComponent<Game>().Set("_allModes", allModes).Set("_serverRegister", register)
                .Set("_dedicatedServer", Server).Set("_gameScenes", gameScenes)
                .Set("_partySettings", ScriptableObject.CreateInstance<PartySettings>());
            // RoomAdmin sits on the same object as Game and is given Game through its _game field.
            Admin = go.AddComponent<RoomAdmin>().Set("_game", Game);
            // The server scene hands the interactor-available event on to RoomAdmin.
            var receiver = go.AddComponent<EventsReceiver>().Set("_eventsToListen", new List<GameEvent> { InteractorAvailable });
            // The receiver's entry is keyed by InteractorAvailable.name, which is set above to
            // match, and its UnityEvent calls RoomAdmin.OnCSIAvailable.
            var call = new UnityEngine.Events.UnityEvent();
            call.AddListener(Admin.OnCSIAvailable);
            receiver.UnityEvents.Add(new EventsReceiver.UnityGameEvent { Name = InteractorAvailable.name, Event = call });
        });
        // Stops where the mode has made its interactor and asked the master for the join code.
        EngineHost.RunUntil(() => Game.GameMode != null && Csi != null, 8);
        // The RoomController is read only after the wait, once ServerRegister has registered the
        // room on the master.
        Room = Game.GetComponent<ServerRegister>().RoomController;
    }

    /// <summary>
    /// Waits for the interactor to be spawned on the network, then takes one more step so work
    /// queued on spawning runs before the test asserts.
    /// </summary>
    public void RunUntilSpawned()
    {
        EngineHost.RunUntil(() => Csi.IsSpawned, 3);
        EngineHost.Step();
    }

    // Which process runs now: the game server's NetworkManager or a client's one (the stand-in keeps one Singleton).
    public static void View(NetworkManager net)
    {
        net.enabled = false;
        net.enabled = true;
    }

    public void AsServer() => View(ServerNet);

    // The client's link to the master, which keeps the game it joined.
    public static ClientMasterInteractor AddMasterInteractor(GameObject go, GameModeInfo info)
    {
        var allModes = ScriptableObject.CreateInstance<AllGameModes>().Set("_gameModes", new List<GameModeInfo> { info });
        return go.AddComponent<ClientMasterInteractor>()
            .Set("_masterConnector", go.AddComponent<ClientToMasterConnector>().Set("connectOnStart", false))
            .Set("_allModes", allModes).Set("_serverFound", ScriptableObject.CreateInstance<GameEvent>())
            .Set("_masterConnectionClosed", ScriptableObject.CreateInstance<GameEvent>());
    }

    // A player's client connects to the game server and asks to be spawned as a player.
    public ulong Join()
    {
        // The transport returns the new remote client's id, and the spawn request is made with
        // that id. In a private room the first Join therefore becomes admin.
        var id = Transport.ConnectRemoteClient();
        Csi.RequestSpawnServerRpc(id, PlayerPrefabType.Player);
        return id;
    }

    /// <summary>
    /// Disconnecting on the transport is what moves the admin role on in the admin tests.
    /// </summary>
    public void Leave(ulong id) => Transport.DisconnectRemoteClient(id);

    // A client of this room: its NetworkManager, its master interactor joined to the room, its admin panel with settings.
    public Client AddClient() => new Client(this);

    public class Client
    {
        public NetworkManager Net;
        public GameModeInfo Info;
        public AdminPanel Panel;
        public GameObject JoinSection;
        public TMP_Text JoinCodeView;
        public Button GoPublic;
        public WaitingTimeSetting WaitingTime;
        public MaxPlayersSetting MaxPlayers;
        public FireRateSetting FireRate;
        public FriendlyFireSetting FriendlyFire;

        public Client(RoomFixture room)
        {
            // The client gets its own mode info with no states, so it shares no objects with the
            // server's mode.
            Info = ModeInfo();
            EngineHost.Build(() =>
            {
                var go = new GameObject("Client");
                Net = go.AddComponent<NetworkManager>();
                go.AddComponent<PlayerLayout>();
                // The next statement reaches this interactor through
                // ClientMasterInteractor.Instance.
                AddMasterInteractor(go, Info);
            });
            // The master's game info for the room the client joins.
            ClientMasterInteractor.Instance.ConnectTo(room.Rooms.GetRoom(room.Room.RoomId).ToGameInfo(), PlayerPrefabType.Player);

            EngineHost.Build(() =>
            {
                // Only JoinSection, Settings and LayoutPicker are children of the panel root.
                // JoinCode and GoPublic are separate objects, so hiding JoinSection leaves them
                // active.
                var canvas = new GameObject("AdminPanel");
                JoinSection = new GameObject("JoinSection");
                JoinSection.transform.SetParent(canvas.transform);
                JoinCodeView = new GameObject("JoinCode").AddComponent<TextMeshProUGUI>();
                GoPublic = new GameObject("GoPublic").AddComponent<Button>();
                var settings = new GameObject("Settings");
                settings.transform.SetParent(canvas.transform);
                WaitingTime = Setting<WaitingTimeSetting>(settings, new Vector2Int(30, 90), 10);
                MaxPlayers = Setting<MaxPlayersSetting>(settings, new Vector2Int(2, 12), 2);
                FireRate = Float<FireRateSetting>(settings, new Vector2(8f, 12f), 1f);
                var toggle = new GameObject("FriendlyFire");
                toggle.transform.SetParent(settings.transform);
                // The toggle lives on the same object as the FriendlyFireSetting that uses it.
                FriendlyFire = toggle.AddComponent<FriendlyFireSetting>().Set("_toggle", toggle.AddComponent<Toggle>());
                var picker = new GameObject("LayoutPicker");
                picker.transform.SetParent(canvas.transform);
                var layouts = picker.AddComponent<LayoutPicker>().Set("_layoutDropdown", picker.AddComponent<TMP_Dropdown>());
                // Every part reaches the panel through a private field. Tests then call
                // InitServerInteractor on the panel before switching back to the server view.
                Panel = canvas.AddComponent<AdminPanel>().Set("_joinSection", JoinSection).Set("_joinCodeView", JoinCodeView)
                    .Set("_goPublicButton", GoPublic).Set("_settingsContainer", settings.transform).Set("_layoutPicker", layouts);
            });
        }

        /// <summary>
        /// Builds an integer setting under parent, with its text view on the same object. The minus
        /// and plus buttons are unparented objects, reachable only through the _minus and _plus
        /// fields that Press and the tests read.
        /// </summary>
        private static T Setting<T>(GameObject parent, Vector2Int minMax, int step) where T : AdminPanelSettingInt
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.SetParent(parent.transform);
            return go.AddComponent<T>().Set("_minMax", minMax).Set("_changeStep", step).Set("_view", go.AddComponent<TextMeshProUGUI>())
                .Set("_minus", new GameObject("-").AddComponent<Button>()).Set("_plus", new GameObject("+").AddComponent<Button>());
        }

        /// <summary>
        /// Float counterpart of Setting, differing only in its Vector2 range and float step.
        /// </summary>
        private static T Float<T>(GameObject parent, Vector2 minMax, float step) where T : AdminPanelSettingFloat
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.SetParent(parent.transform);
            return go.AddComponent<T>().Set("_minMax", minMax).Set("_changeStep", step).Set("_view", go.AddComponent<TextMeshProUGUI>())
                .Set("_minus", new GameObject("-").AddComponent<Button>()).Set("_plus", new GameObject("+").AddComponent<Button>());
        }

        /// <summary>
        /// Clicks the button stored in the setting field named by button, for example "_plus" or
        /// "_minus".
        /// </summary>
        public static void Press(AdminPanelSetting setting, string button) => setting.Get<Button>(button).onClick.Invoke();
    }
}
