/*
 * Builds a master server and a game server that connects to it, both in this one process, and
 * gives tests helpers to drive them. StartMaster must run before StartGameServer, because the game
 * server's ClientToMasterConnector dials the same Port. StartGameServer creates the player,
 * interactor and mode prefabs first, and only then builds the server object that refers to them.
 * The fields are filled in by these two builders. Csi and Room read through them, so they are only
 * usable once Registered and ModeReady hold. Client and OwnSocket let a test act as a separate
 * process, and Ask and Join step the engine until the traffic they start has been handled.
 */
using System;
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using Object = UnityEngine.Object;

// The master scene (rooms, spawners, allocation requester, custom handlers) and the game server scene
// (NetworkManager, connector, DedicatedServer, version validator, ServerRegister, Game) on this machine, as RoomFixture
// builds them, with several modes (4 required players each) and the version validator the server scene holds.
public class ServerRig
{
    public const int Port = 5530;
    /// <summary>
    /// Holds every value of the OperationCodes enum. StartMaster falls back to it when no code list
    /// is given, so the handlers then take all messages.
    /// </summary>
    public static readonly List<OperationCodes> AllCodes = new List<OperationCodes>((OperationCodes[])Enum.GetValues(typeof(OperationCodes)));

    public MasterServerBehaviour Master;
    public RoomsModule Rooms;
    public SpawnersModule Spawners;
    public ServerAllocationRequester Allocation;
    public NetworkManager Net;
    public UnityTransport Transport;
    public DedicatedServer Server;
    public ServerRegister Register;
    public Game Game;
    public GameVersionValidator Validator;
    public AllGameModes Modes;

    public ClientServerInteractor Csi => Game.GameMode.ClientServerInteractor;
    public RegisteredRoom Room => Rooms.GetRoom(Register.RoomController.RoomId);

    public ServerRig StartMaster(List<OperationCodes> codes = null)
    {
        // Declared outside the build lambda so that DontDestroyOnLoad can still reach the object
        // after Build returns.
        GameObject go = null;
        EngineHost.Build(() =>
        {
            go = new GameObject("Master");
            // autoStart is off, so the server starts only at the StartServer(Port) call below,
            // after all modules are attached.
            Master = go.AddComponent<MasterServerBehaviour>().Set("autoStart", false);
            Rooms = go.AddComponent<RoomsModule>();
            Spawners = go.AddComponent<SpawnersModule>();
            // The requester waits 5 s between allocation requests and gives up on a ticket after
            // 30 s.
            Allocation = go.AddComponent<ServerAllocationRequester>().Set("_server", Master).Set("_spawnersModule", Spawners)
                .Set("_requestDelayS", 5f).Set("_ticketTimeoutS", 30f);
            // A null codes argument means every operation code is handled. Passing a list limits
            // the handlers to those codes only.
            go.AddComponent<CustomMessageHandlers>().Set("_server", Master).Set("_roomsModule", Rooms).Set("_spawnersModule", Spawners)
                .Set("_allocationRequester", Allocation).Set("_handleMessages", codes ?? AllCodes);
        });
        // Keeps the master alive when the game server later loads scenes such as the common room.
        Object.DontDestroyOnLoad(go);
        Master.StartServer(Port);
        // One engine step lets the freshly started master settle before the game server tries to
        // connect.
        EngineHost.Step();
        return this;
    }

    // The game server scene with a template per mode; the first mode is the fallback.
    public ServerRig StartGameServer(Action<GameObject> extra = null, params GameMode.Modes[] modes)
    {
        // The DedicatedServer loads this scene by name, so it has to be registered before the
        // server exists.
        EngineHost.RegisterScene(RoomFixture.CommonRoomScene, () => new GameObject("CommonRoom").AddComponent<CommonRoom>());
        var player = EngineHost.CreatePrefab("NetworkPlayerStub");
        player.AddComponent<NetworkObject>();
        var csi = EngineHost.CreatePrefab("ClientServerInteractor");
        csi.AddComponent<NetworkObject>();
        // The interactor prefab's sub-components and its two events are wired onto the same prefab
        // object that every mode template points at.
        csi.AddComponent<ClientServerInteractor>()
            .Set("_adminPanelServer", csi.AddComponent<AdminPanelServer>()).Set("_concedeVoting", csi.AddComponent<ConcedeVoting>())
            .Set("_mapVotingServer", csi.AddComponent<MapVotingServer>()).Set("_tokenSpawner", csi.AddComponent<TagSpawner>())
            .Set("_interactorAvailableEvent", ScriptableObject.CreateInstance<GameEvent>())
            .Set("_interactorInitializedEvent", ScriptableObject.CreateInstance<GameEvent>()).Set("_playerTemplate", player);
        var infos = new List<GameModeInfo>();
        // With no modes given, CTF alone is used. Each template is named after its mode, but every
        // one of them carries TeamDistributor and GameModeCTF, whatever the mode.
        foreach (var mode in modes.Length > 0 ? modes : new[] { GameMode.Modes.CTF })
        {
            // Every mode is built with a WaitingForPlayers state and needs 4 players.
            var info = RoomFixture.ModeInfo(ScriptableObject.CreateInstance<WaitingForPlayers>()).Set("_mode", mode).Set("_requiredPlayers", 4);
            var template = EngineHost.CreatePrefab(mode.ToString());
            template.AddComponent<TeamDistributor>();
            // The info and its template refer to each other: the template holds the info as
            // _modeInfo, and the info holds the template.
            info.Set("_template", template.AddComponent<GameModeCTF>().Set("_clientServerInteractorTemplate", csi.GetComponent<ClientServerInteractor>())
                .Set("_modeInfo", info));
            infos.Add(info);
        }
        // The list keeps the order of the modes argument, so index 0 is the first mode passed in.
        Modes = ScriptableObject.CreateInstance<AllGameModes>().Set("_gameModes", infos);
        var scenes = ScriptableObject.CreateInstance<GameScenes>();
        EngineHost.Build(() =>
        {
            var go = new GameObject("DedicatedServer");
            Net = go.AddComponent<NetworkManager>();
            Transport = go.AddComponent<UnityTransport>();
            Object.DontDestroyOnLoad(go);
            // Points the connector at the same Port that StartMaster opened.
            go.AddComponent<ClientToMasterConnector>().Set("serverPort", Port);
            Server = go.AddComponent<DedicatedServer>().Set("_commonRoomScene", RoomFixture.CommonRoomScene).Set("_ownerJoinTimeLimit", 30f);
            Validator = go.AddComponent<GameVersionValidator>().Set("_buildInfo", ScriptableObject.CreateInstance<PopupBuildInfo>());
            Register = go.AddComponent<ServerRegister>().Set("_server", Server).Set("_allModes", Modes);
            go.AddComponent<CustomLayoutServer>().Set("_gameScenes", scenes);
            Game = go.AddComponent<Game>().Set("_allModes", Modes).Set("_serverRegister", Register).Set("_dedicatedServer", Server)
                .Set("_gameScenes", scenes).Set("_partySettings", ScriptableObject.CreateInstance<PartySettings>());
            go.AddComponent<RoomAdmin>().Set("_game", Game);
            // Called inside the same Build, so any components a test adds exist before the server
            // object's first update.
            extra?.Invoke(go);
        });
        return this;
    }

    public bool Registered => Register.RoomController != null;
    /// <summary>
    /// The checks run left to right, and Csi dereferences Game.GameMode, so the null checks must
    /// come before Csi.IsSpawned and TeamA.
    /// </summary>
    public bool ModeReady => Game.GameMode != null && Game.GameMode.ClientServerInteractor != null && Csi.IsSpawned && Csi.TeamA != null;

    // Another process (a player's client) with its own link to the master.
    public static IClientSocket Client()
    {
        // Steps the engine until the socket connects or a limit of 1 runs out. The socket is
        // returned either way, so a caller that needs the link should check IsConnected.
        IClientSocket socket = new ClientSocket();
        socket.Connect("127.0.0.1", Port);
        EngineHost.RunUntil(() => socket.IsConnected, 1);
        return socket;
    }

    // Runs a step as another process: what it creates and sends uses its own link to the master (or the given one).
    public static void OwnSocket(Action build, IClientSocket socket = null)
    {
        // The shared connection is restored in finally, so even a throwing step leaves it as it
        // was. With no socket given, the step gets a new ClientSocket of its own.
        var main = Mst.Client.Connection;
        Mst.Client.Connection = socket ?? new ClientSocket();
        try { build(); }
        finally { Mst.Client.Connection = main; }
    }

    // The master's message to the room, and the room's answer.
    public (ResponseStatus Status, string Answer) Ask(IOutgoingMessage message)
    {
        (ResponseStatus, string)? answer = null;
        // answer stays null until the room replies, which is what RunUntil polls for. If no reply
        // arrives within the limit, answer.Value throws InvalidOperationException.
        Room.Peer.SendMessage(message, (status, response) => answer = (status, response.AsString()));
        EngineHost.RunUntil(() => answer != null, 1);
        return answer.Value;
    }

    // A player's NGO client connects to the game server and asks to be spawned.
    public ulong Join()
    {
        // The transport hands back the new client's id, and that id is used to request a Player
        // spawn through the interactor. The following Step lets the server process the RPC.
        var id = Transport.ConnectRemoteClient();
        Csi.RequestSpawnServerRpc(id, PlayerPrefabType.Player);
        EngineHost.Step();
        return id;
    }
}
