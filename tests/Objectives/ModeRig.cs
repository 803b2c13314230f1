/*
 * Builds a running dedicated server for one game mode and gives tests handles to its parts. Start
 * clears the static team and player registries and creates the map list and mode settings. Inside
 * EngineHost.Build it creates the server object, two start areas, a player template and an
 * interactor template. It then starts the network server, initialises the mode and creates the
 * teams. Afterwards Join puts a spawned player straight into a team, and Spawn goes through the
 * interactor's spawn request. Enter, Kill and Hand let tests drive states and player status.
 */
using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.SpatialTracking;
using UnityEngine.XR.Interaction.Toolkit;

// The dedicated game server of a mode level as its scenes hold it: server object, game mode, interactor prefab,
// two start areas, and a player prefab that remote clients are spawned from.
public sealed class ModeRig
{
    // A state that only waits: where a test's mode rests between the states it drives.
    public class Parked : State { }

    public NetworkManager Net;
    public UnityTransport Transport;
    public DedicatedServer Server;
    public GameMode Mode;
    public GameModeInfo Info;
    public StartArea AreaA, AreaB;
    public GameObject PlayerPrefab;
    public GameScenes Scenes;

    /// <summary>
    /// Players that join without connecting get client ids from 100 upward, one more for each such
    /// join, so these ids never repeat within a rig.
    /// </summary>
    private ulong _offlineIds = 100;

    public ClientServerInteractor Csi => Mode.ClientServerInteractor;

    public static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        // With worldPositionStays set to false, the child sits at its parent's local origin.
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    public static GameEvent Event(string name)
    {
        var e = ScriptableObject.CreateInstance<GameEvent>();
        e.name = name;
        return e;
    }

    /// <summary>
    /// next becomes the state's PossibleNextStates, so a chain has to be built from its last state
    /// backwards.
    /// </summary>
    public static T NewState<T>(params State[] next) where T : State
    {
        var s = ScriptableObject.CreateInstance<T>();
        // The name is the type name, so two states of the same type share a name.
        s.name = typeof(T).Name;
        s.Set("PossibleNextStates", new List<State>(next));
        return s;
    }

    // Builds and starts the mode; `areas` may add objectives to the start areas before they start.
    public static ModeRig Start<TMode>(GameMode.Modes mode, List<State> states, System.Action<ModeRig> modeObject = null,
        System.Action<ModeRig> areas = null, int maps = 0) where TMode : GameMode
    {
        // TeamsRegistry and PlayersRegistry are static and outlive a rig, so teams and players
        // left from an earlier rig are removed before anything is built.
        if (TeamsRegistry.TeamA != null) TeamsRegistry.Unregister(TeamsRegistry.TeamA);
        if (TeamsRegistry.TeamB != null) TeamsRegistry.Unregister(TeamsRegistry.TeamB);
        while (PlayersRegistry.Count > 0) PlayersRegistry.Unregister(PlayersRegistry.GetPlayerAt(0));

        var rig = new ModeRig();
        rig.Scenes = ScriptableObject.CreateInstance<GameScenes>();
        var mapList = new List<Map>();
        // Map i gets scene "Scene" + i. Every fourth map (i % 4 == 3, e.g. maps 3 and 7) is
        // CTF-only and the rest use the rig's mode; with the default maps = 0 the list is empty.
        for (int i = 0; i < maps; i++)
            mapList.Add(new Map { Name = "Map" + i, SceneName = "Scene" + i, Modes = new List<GameMode.Modes> { i % 4 == 3 ? GameMode.Modes.CTF : mode } });
        rig.Scenes.Set("_allMaps", mapList);
        // Instance is cleared before Init, so no GameScenes from an earlier rig is left set.
        GameScenes.Instance = null;
        rig.Scenes.Init();

        // Rounds last 600 s, round ends 100 s and players-ready 1 s; 10 players are required and 5
        // points win.
        rig.Info = ScriptableObject.CreateInstance<GameModeInfo>()
            .Set("_mode", mode).Set("_requiredPlayers", 10).Set("_timeForRound", 600f).Set("_timeForRoundEnd", 100f)
            .Set("_timeForPlayersReady", 1f).Set("_pointsToWin", 5).Set("_states", states);

        // Everything here exists before the server starts. The areas callback runs after both
        // start areas exist but before the player template, the mode and its interactor template;
        // the modeObject callback runs last.
        EngineHost.Build(() =>
        {
            var server = new GameObject("Server");
            rig.Net = server.AddComponent<NetworkManager>();
            rig.Transport = server.AddComponent<UnityTransport>();
            rig.Server = server.AddComponent<DedicatedServer>();
            server.AddComponent<CustomLayoutServer>().Set("_gameScenes", rig.Scenes);
            server.AddComponent<RoomAdmin>();

            rig.AreaA = Area("AreaA", TeamName.Red);
            rig.AreaB = Area("AreaB", TeamName.Blue);
            areas?.Invoke(rig);

            rig.PlayerPrefab = PlayerTemplate();
            var modeGo = new GameObject("GameMode");
            rig.Mode = modeGo.AddComponent<TMode>();
            modeGo.AddComponent<TeamDistributor>();
            rig.Mode.Set("_modeInfo", rig.Info).Set("_clientServerInteractorTemplate", Interactor(rig.PlayerPrefab));
            modeObject?.Invoke(rig);
        });
        // The room controller is handed to the server before StartServer, and one engine step runs
        // before the mode's Init.
        var room = new RoomController(1, new RoomOptions(), null);
        rig.Server.InitRoomController(room);
        rig.Net.StartServer();
        EngineHost.Step();
        rig.Mode.Init(rig.Server, room, ScriptableObject.CreateInstance<PartySettings>());
        EngineHost.Run(1.1f);

        // as WaitingForPlayers and ModeLevelLoaded do
        rig.Mode.TeamDistributor.CreateTeams();
        // CreateTeams comes before InitTeams; Join relies on Mode.TeamA and TeamB existing once
        // Start returns.
        rig.Mode.TeamDistributor.InitTeams();
        return rig;
    }

    private static StartArea Area(string name, TeamName team)
    {
        // Each area gets five points at x = -20 for red or x = 20 for blue, with z running from 0
        // to 4.
        var go = new GameObject(name);
        var area = go.AddComponent<StartArea>();
        area.Team = team;
        area.StartPoints = new List<Point>();
        for (int i = 0; i < 5; i++)
        {
            var point = Child(go, "Point" + i).AddComponent<Point>();
            point.transform.position = new Vector3(team == TeamName.Red ? -20 : 20, 0, i);
            area.StartPoints.Add(point);
        }
        return area;
    }

    private static ClientServerInteractor Interactor(GameObject player)
    {
        // The interactor template holds its NetworkObject, map voting with 3 maps offered, concede
        // voting, an admin panel and a tag spawner, plus named events that tests look up by field
        // name.
        var prefab = EngineHost.CreatePrefab("ClientServerInteractor");
        prefab.AddComponent<NetworkObject>();
        var csi = prefab.AddComponent<ClientServerInteractor>();
        var voting = prefab.AddComponent<MapVotingServer>().Set("_mapsCount", 3).Set("_interactor", csi);
        csi.Set("_interactorAvailableEvent", Event("InteractorAvailable"))
            .Set("_interactorInitializedEvent", Event("InteractorInitialized"))
            .Set("_networkRestartHappenedEvent", Event("NetworkRestart"))
            .Set("_shouldQuitHappenedEvent", Event("ShouldQuit"))
            .Set("_xBallBuzzerPressed", Event("XBallBuzzerPressed"))
            .Set("_xBallTeamConceded", Event("XBallTeamConceded"))
            .Set("_mapVotingServer", voting)
            .Set("_concedeVoting", prefab.AddComponent<ConcedeVoting>())
            .Set("_adminPanelServer", prefab.AddComponent<AdminPanelServer>())
            .Set("_tokenSpawner", prefab.AddComponent<TagSpawner>())
            .Set("_playerTemplate", player);
        return csi;
    }

    /// <summary>
    /// The player template fills PlayerData with a camera, controllers, arm and head constraints, a
    /// holster and a marker socket. The right hand has its own sphere collider on the Hands layer,
    /// separate from the root collider.
    /// </summary>
    private static GameObject PlayerTemplate()
    {
        var prefab = EngineHost.CreatePrefab("Player");
        prefab.layer = LayerMask.NameToLayer("Player");
        prefab.AddComponent<NetworkObject>();
        var player = prefab.AddComponent<Player>();
        var data = prefab.AddComponent<PlayerData>();
        var network = prefab.AddComponent<NetworkPlayer>();
        network.Data = data;
        data.Set("_player", player).Set("_networkPlayer", network);
        player.Data = data;
        data.Rb = prefab.AddComponent<Rigidbody>();

        var cam = Child(prefab, "Camera");
        data.camera = cam.AddComponent<Camera>();
        cam.AddComponent<TrackedPoseDriver>();
        cam.AddComponent<AudioListener>();
        data.leftHandController = Child(prefab, "LeftController");
        data.leftHandController.AddComponent<ActionBasedController>();
        data.rightHandController = Child(prefab, "RightController");
        data.rightHandController.AddComponent<ActionBasedController>();
        data.leftArmPosConstraint = prefab.AddComponent<PositionConstraint>();
        data.leftArmRotConstraint = prefab.AddComponent<RotationConstraint>();
        data.rightArmPosConstraint = prefab.AddComponent<PositionConstraint>();
        data.rightArmRotConstraint = prefab.AddComponent<RotationConstraint>();
        data.headConstraint = prefab.AddComponent<HeadConstraint>();
        data.PodHolster = Child(prefab, "PodHolster");
        data.MarkerSocket = Child(prefab, "MarkerSocket").AddComponent<MarkerSocket>();

        var hand = Child(prefab, "RightHand");
        hand.layer = LayerMask.NameToLayer("Hands");
        data.rightHandCollider = hand.AddComponent<SphereCollider>();

        var root = Child(prefab, "Root");
        data.rootCollider = root.AddComponent<RootCollider>().Set("_player", player).Set("_sphereCollider", root.AddComponent<SphereCollider>());
        return prefab;
    }

    // A remote client connects and its player object is spawned, then put into a team.
    // Without `connect` the player's client is not connected (no client RPCs are sent to it).
    public Player Join(TeamName team, Vector3 position = default, bool connect = true)
    {
        // A connected player takes a transport client id and an offline one takes the next id from
        // 100. The object is spawned as that id's player object and, after one step, added to
        // TeamA for red or TeamB for any other team.
        ulong id = connect ? Transport.ConnectRemoteClient() : _offlineIds++;
        var obj = Object.Instantiate(PlayerPrefab, position, Quaternion.identity).GetComponent<NetworkObject>();
        obj.SpawnAsPlayerObject(id);
        EngineHost.Step();
        var player = obj.GetComponent<Player>();
        (team == TeamName.Red ? Mode.TeamA : Mode.TeamB).Add(player);
        return player;
    }

    // A client connects and asks the interactor to spawn its player (the room counts it as a connected player).
    public ulong Spawn()
    {
        // Unlike Join, the player is spawned through the interactor's server RPC and is not put
        // into a team.
        ulong id = Transport.ConnectRemoteClient();
        Csi.RequestSpawnServerRpc(id, PlayerPrefabType.Player);
        EngineHost.Step();
        return id;
    }

    /// <summary>
    /// The transition starts from whatever state the mode is in now, so tests can jump between
    /// states directly.
    /// </summary>
    public void Enter(State state) => Mode.MakeTransitionTo(Mode.State, state);

    /// <summary>
    /// Marks the player dead only by setting its hit and killed-in-round network values, without
    /// calling the network player's Kill method.
    /// </summary>
    public static void Kill(Player player)
    {
        player.Network.NetworkHit.Value = true;
        player.Network.NetworkKilledInRound.Value = true;
    }

    /// <summary>
    /// This right-hand sphere collider is what tests pass to triggers when a hand should touch
    /// them.
    /// </summary>
    public static Collider Hand(Player player) => player.Data.rightHandCollider;
}
