/*
 * Builds the master server, the lobby client and game-server room processes inside one test
 * process, wiring their components through Set on private fields as their scenes would. The
 * MasterWorld constructor adds the master's modules and message handlers, starts the server on
 * Port and waits for its own health-check connector to connect. As swaps Mst.Client.Connection for
 * the length of one step, so components that take the current connection while being set up get a
 * separate socket. LobbyClient builds the client's persistent objects and signs in by default;
 * EnterLobby then loads the lobby scene until the interactor connects. RoomProcess connects a raw
 * socket, registers a room and records what the master sends it.
 */
using System;
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.SceneManagement;
using Xsolla.Auth;
using Xsolla.Core;

// The master as its scene holds it, on this machine. Each process has its own master connection (socket): the master's
// health-check connector, a spawner and a room process get their own here; the lobby client uses Mst.Connection.
public class MasterWorld
{
    /// <summary>
    /// Every connector and raw socket in these tests connects to this one port.
    /// </summary>
    public const int Port = 5420;
    public const string Lobby = "Lobby", Boot = "Boot";
    /// <summary>
    /// Every OperationCodes value, handed to CustomMessageHandlers as the list of codes it handles.
    /// </summary>
    public static readonly List<OperationCodes> AllCodes = new List<OperationCodes>((OperationCodes[])Enum.GetValues(typeof(OperationCodes)));

    public MasterServerBehaviour Server;
    public RoomsModule Rooms;
    public ClientToMasterConnector Checkup;
    public MstXsolla MstXsolla;

    // The client's objects must exist first: in one process the first connector is ClientToMasterConnector.Instance.
    public MasterWorld(string version = "100", AllGameModes modes = null)
    {
        // The same build info goes to both CustomMessageHandlers and GameVersionValidatorMaster,
        // so both see the master's version.
        var info = BuildInfo(version);
        GameObject go = null;
        // The health-check connector is created inside As so it takes a new socket of its own
        // rather than the lobby client's connection.
        Checkup = As(() => new GameObject("HealthCheckupConnector").AddComponent<ClientToMasterConnector>().Set("serverPort", Port));
        EngineHost.Build(() =>
        {
            go = new GameObject("MasterServer");
            // With autoStart off, the server starts only at the StartServer call below, after the
            // started event has its subscriber.
            Server = go.AddComponent<MasterServerBehaviour>().Set("autoStart", false);
            Rooms = go.AddComponent<RoomsModule>();
            var spawners = go.AddComponent<SpawnersModule>();
            go.AddComponent<CustomMessageHandlers>().Set("_server", Server).Set("_roomsModule", Rooms).Set("_spawnersModule", spawners)
                .Set("_checkupConnector", Checkup).Set("_buildInfo", info).Set("_handleMessages", AllCodes)
                .Set("_allocationRequester", go.AddComponent<ServerAllocationRequester>().Set("_server", Server).Set("_spawnersModule", spawners));
            MstXsolla = go.AddComponent<MstXsolla>().Set("_server", Server);
            go.AddComponent<DailyLoginMaster>().Set("_mstXsolla", MstXsolla)
                .Set("_serverXsolla", go.AddComponent<XsollaServer>().Set("_publisherId", "publisher"));
            go.AddComponent<GameVersionValidatorMaster>().Set("_master", Server).Set("_buildInfo", info).Set("_healthCheckupConnector", Checkup);
            // Without explicit modes, the provider gets an empty AllGameModes.
            go.AddComponent<MatchmakerModesInfoProvider>().Set("_allModes", modes ?? AllModes()).Set("_roomsModule", Rooms);
        });
        Object.DontDestroyOnLoad(go); // another process: the client's scene loads leave it alone
        Object.DontDestroyOnLoad(Checkup.gameObject);
        // The subscription has to come before StartServer, or the started event fires before
        // MstXsolla.Init is attached.
        Server.OnServerStartedEvent += MstXsolla.Init; // wired in the master scene
        Server.StartServer(Port);
        // Returning only after the checkup connection is up means the master is already accepting
        // connections when the caller continues.
        EngineHost.RunUntil(() => Checkup.Connection.IsConnected, 1);
    }

    // Runs a step as the process owning that master connection (a new one by default).
    public static T As<T>(Func<T> step, IClientSocket socket = null)
    {
        // The current connection is saved and put back in finally, so it is restored even when the
        // step throws.
        var main = Mst.Client.Connection;
        Mst.Client.Connection = socket ?? new ClientSocket();
        try { return step(); }
        finally { Mst.Client.Connection = main; }
    }

    public static T SO<T>(string name = null) where T : ScriptableObject
    {
        var so = ScriptableObject.CreateInstance<T>();
        // Assets are named after the given name or else their type; Mode passes the mode's name,
        // so a CTF asset is called "CTF".
        so.name = name ?? typeof(T).Name;
        return so;
    }

    public static PopupBuildInfo BuildInfo(string version)
    {
        var info = SO<PopupBuildInfo>();
        info.Version = version;
        return info;
    }

    /// <summary>
    /// Each mode is always active; quick play and ranked default to off and the required player
    /// count to 10.
    /// </summary>
    public static GameModeInfo Mode(GameMode.Modes mode, bool quick = false, bool ranked = false, int players = 10) =>
        SO<GameModeInfo>(mode.ToString()).Set("_mode", mode).Set("_name", mode.ToString()).Set("_active", true)
            .Set("_quickPlay", quick).Set("_ranked", ranked).Set("_requiredPlayers", players);

    /// <summary>
    /// With no arguments this gives an AllGameModes whose mode list is empty.
    /// </summary>
    public static AllGameModes AllModes(params GameModeInfo[] modes) => SO<AllGameModes>().Set("_gameModes", new List<GameModeInfo>(modes));

    // A spawner process of region International connected to the master.
    public SpawnerBehaviour AddSpawner(Action<MstProperties> onSpawn, string version = null)
    {
        // Built inside As so both the spawner's connector and its SpawnerBehaviour take a new
        // socket rather than the lobby's connection.
        var spawner = As(() =>
        {
            var go = new GameObject("Spawner");
            go.AddComponent<ClientToMasterConnector>().Set("serverPort", Port);
            var s = go.AddComponent<SpawnerBehaviour>().Set("region", "International");
            s.OnSpawnProcessRequestEvent += onSpawn;
            // A version validator is added only when a version is given; the version tests give
            // "1" and expect the spawner to pass anyway.
            if (version != null) go.AddComponent<GameVersionValidator>().Set("_buildInfo", BuildInfo(version));
            Object.DontDestroyOnLoad(go);
            // The step has to happen inside As: stepping after As returns would let Start pick up
            // the lobby client's connection instead.
            EngineHost.Step(); // its Start takes the master connection
            return s;
        });
        // A positive SpawnerId shows that the master has registered the spawner.
        EngineHost.RunUntil(() => spawner.SpawnerId > 0, 1);
        return spawner;
    }

    public static RoomOptions Room(string name, GameMode.Modes mode, bool isPublic = true, int port = 8100)
    {
        var options = new RoomOptions { Name = name, IsPublic = isPublic, MaxConnections = 10, RoomIp = "127.0.0.1", RoomPort = port };
        // Publicity is set both as the RoomOptions field and as the "mst.roomIsPublic" custom
        // option, and the mode as a string such as "CTF" under "roomMode", the key the matchmaking
        // filters also use.
        options.CustomOptions.Set("mst.roomIsPublic", isPublic);
        options.CustomOptions.Set("roomMode", mode.ToString());
        return options;
    }
}

// The lobby client's persistent objects as the boot scene holds them; Lobby is its start scene.
public class LobbyClient
{
    public GameObject Go;
    public ClientToMasterConnector Connector;
    public GameVersionValidator Validator;
    public MstUserID UserId;
    public GamesToExclude Exclude;
    public ClientMasterInteractor Interactor;
    public MatchmakingFilters Filters;
    public GameEvent SearchStarted;
    public Auth Auth;

    public LobbyClient(AllGameModes modes, string version = "100", bool signIn = true)
    {
        // Both scenes are registered with empty builders so that scene loads by these names
        // succeed.
        EngineHost.RegisterScene(MasterWorld.Lobby, () => { });
        EngineHost.RegisterScene(MasterWorld.Boot, () => { });
        SearchStarted = MasterWorld.SO<GameEvent>("ServerSearchStarted");
        var rating = MasterWorld.SO<RatingInfo>()
            .Set("_groups", new List<RatingInfo.RankGroup> { new RatingInfo.RankGroup { Name = "Bronze", MaxRating = 100000 } });
        // A newbie threshold of 10: in FiltersFollowTheRequestedRoom a Matches attribute of 10
        // removes the newbie filter.
        Filters = MasterWorld.SO<MatchmakingFilters>().Set("_newbieMatchThreshold", 10).Set("_ratingInfo", rating);
        EngineHost.Build(() =>
        {
            Go = new GameObject("MasterConnection");
            // connectOnStart is off so the connection is made only when EnterLobby loads the lobby
            // and the interactor connects.
            Connector = Go.AddComponent<ClientToMasterConnector>().Set("serverPort", MasterWorld.Port).Set("connectOnStart", false);
            Validator = Go.AddComponent<GameVersionValidator>().Set("_buildInfo", MasterWorld.BuildInfo(version));
            UserId = Go.AddComponent<MstUserID>().Set("_masterConnector", Connector).Set("_mstUserIdChanged", MasterWorld.SO<GameEvent>());
            Exclude = Go.AddComponent<GamesToExclude>().Set("_networkScene", "Network").Set("_excludeAmount", 3f).Set("_excludeTimeLimit", 5f);
            Interactor = Go.AddComponent<ClientMasterInteractor>().Set("_masterConnector", Connector).Set("_versionValidator", Validator)
                .Set("_mstUserId", UserId).Set("_bootScene", MasterWorld.Boot).Set("_startScene", MasterWorld.Lobby)
                .Set("_serverSearchStarted", SearchStarted).Set("_serverSearchStopped", MasterWorld.SO<GameEvent>())
                .Set("_serverFound", MasterWorld.SO<GameEvent>()).Set("_masterConnectionClosed", MasterWorld.SO<GameEvent>())
                .Set("_findGameInterval", 1f).Set("_allModes", modes).Set("_filters", Filters)
                .Set("_ratingInfo", rating).Set("_gamesToExclude", Exclude);
            new GameObject("Notifier").AddComponent<PlayerNotifier>();
        });
        // With signIn false, Auth stays null, and Find is refused with the "not logged in" notice.
        if (signIn) SignIn("player1");
    }

    // A signed-in client in the lobby, connected to the master (a quick CTF mode when none is given).
    public static LobbyClient InLobby(out MasterWorld world, params GameModeInfo[] modes)
    {
        // When no modes are given, the client gets a single quick-play CTF mode.
        var all = MasterWorld.AllModes(modes.Length > 0 ? modes : new[] { MasterWorld.Mode(GameMode.Modes.CTF, quick: true) });
        var client = new LobbyClient(all);
        // The world is created after the client, keeping the order the master's constructor needs.
        world = new MasterWorld(modes: all);
        client.EnterLobby();
        return client;
    }

    // The login section signs the user in and hands on to Auth.LogIn.
    public void SignIn(string username)
    {
        // The backend sign-in uses a fixed password, with both callbacks null.
        XsollaAuth.SignIn(username, "secret", null, null);
        EngineHost.Build(() => Auth = new GameObject("Auth").AddComponent<Auth>()
            .Set("_loginHappened", MasterWorld.SO<GameEvent>()).Set("_authInitialized", MasterWorld.SO<GameEvent>())
            .Set("_logoutHappened", MasterWorld.SO<GameEvent>()).Set("_attributesRefreshed", MasterWorld.SO<GameEvent>()));
        Auth.LogIn();
        // Auth.LogIn completes across engine updates, so the method waits until Auth reports
        // Initialized.
        EngineHost.RunUntil(() => Auth.Initialized, 1);
    }

    // The lobby scene loads: the interactor reconnects to the master.
    public void EnterLobby()
    {
        EngineHost.Step();
        SceneManager.LoadScene(MasterWorld.Lobby);
        // Loading the lobby scene is what makes the interactor connect; the wait ends as soon as
        // it reports IsConnected.
        EngineHost.RunUntil(() => Interactor.IsConnected, 1);
        EngineHost.Step();
    }
}

// A game server process as the master sees it: its connection, its registered room with its players, its answer to join
// requests (the game server's own join rules are tested with the game server).
public class RoomProcess
{
    /// <summary>
    /// Each room process has its own ClientSocket, independent of Mst.Client.Connection.
    /// </summary>
    public IClientSocket Socket = new ClientSocket();
    /// <summary>
    /// RoomId stays -1 until the registration reply sets it; the constructor waits for a positive
    /// value.
    /// </summary>
    public int RoomId = -1;
    public readonly List<string> JoinRequests = new List<string>();
    public readonly List<IIncomingMessage> Received = new List<IIncomingMessage>();

    public RoomProcess(RoomOptions options, int players = 0, ResponseStatus answer = ResponseStatus.Success, Action<RoomProcess> beforeRegister = null)
    {
        // Each join request payload is recorded, and the reply is its first ';' field with the
        // configured status: a request "5;abc;-1;1" is answered with "5".
        Socket.RegisterMessageHandler(MstOpCodes.JoinRoomRequest, m =>
        {
            JoinRequests.Add(m.AsString());
            m.Respond(m.AsString().Split(';')[0], answer);
        });
        // These three codes are only collected into Received for the tests to inspect.
        foreach (var code in new[] { OperationCodes.CheckOptionsMessage, OperationCodes.InitMultiplayRoom, OperationCodes.RoomRegistered })
            Socket.RegisterMessageHandler((ushort)code, Received.Add);
        Socket.Connect("127.0.0.1", MasterWorld.Port);
        EngineHost.RunUntil(() => Socket.IsConnected, 1);
        // The hook runs after the socket connects but before the room registration request is
        // sent.
        beforeRegister?.Invoke(this);
        Socket.SendMessage(MstOpCodes.RegisterRoomRequest, options, (status, response) => RoomId = response.AsInt());
        EngineHost.RunUntil(() => RoomId > 0, 1);
        // The player count is sent in the same "x:id:count" form used in MasterQueriesTests,
        // without waiting for a reply.
        if (players > 0) Socket.SendMessage((ushort)OperationCodes.UpdateServerOnlinePlayers, $"x:{RoomId}:{players}");
        // Two engine steps give the master time to handle the messages sent above before the
        // constructor returns.
        EngineHost.Step();
        EngineHost.Step();
    }
}
