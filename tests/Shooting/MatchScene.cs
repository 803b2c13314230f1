/*
 * Builds a host-run match. It creates the mode info, the round states and the streak settings as
 * ScriptableObjects, and prefabs for the ClientServerInteractor and the ELM mode. It then adds a
 * server object with NetworkManager, transport and server parts, starts the host, initialises the
 * mode with a room controller, creates the teams and connects the host's client side to the room
 * through ClientMasterInteractor. Tests call Start, then SpawnPlayer for each player, then
 * EnterRound, and send hits with Hit. BuildPlayer assembles a player object with its PlayerData
 * references filled.
 */
using MasterServerToolkit.MasterServer;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.SpatialTracking;
using UnityEngine.XR.Interaction.Toolkit;

// A game server (host) running a mode in round, with players spawned for remote clients, as the server scene holds them.
public class MatchScene
{
    /// <summary>
    /// Kept so tests can change the match after Start, for example Info.FireRate,
    /// Info.InfiniteHealth, or Streaks.All and MaxStreak.
    /// </summary>
    public UnityTransport Transport;
    public Game Game;
    public GameMode Mode;
    public GameModeInfo Info;
    public InRound InRound;
    public EndOfGame EndOfGame;
    public KillstreakInfo Streaks;

    /// <summary>
    /// Adds a component on a new child object of the parent.
    /// </summary>
    static T Child<T>(GameObject parent, string name) where T : Component => Obj(parent, name).AddComponent<T>();

    static GameObject Obj(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go;
    }

    /// <summary>
    /// A GameEvent asset carrying the given name.
    /// </summary>
    static GameEvent Event(string name)
    {
        var e = ScriptableObject.CreateInstance<GameEvent>();
        e.name = name;
        return e;
    }

    /// <summary>
    /// maxDelta goes to HitProcessor's _maxDelta. privateRoom only changes the public flag of the
    /// game packet the client connects with.
    /// </summary>
    public static MatchScene Start(int hitCount = 2, bool friendlyFire = false, float maxDelta = 2f, bool privateRoom = false)
    {
        var scene = new MatchScene();
        scene.InRound = ScriptableObject.CreateInstance<InRound>();
        scene.EndOfGame = ScriptableObject.CreateInstance<EndOfGame>();
        // From InRound the mode's only next state is EndOfRound.
        scene.InRound.Set("PossibleNextStates", new System.Collections.Generic.List<State> { ScriptableObject.CreateInstance<EndOfRound>() });
        // A round time of 1000 s is far longer than any Run in these tests. The trade chance and
        // the death teleport delay start at 0, and the states list holds InRound and EndOfGame.
        scene.Info = ScriptableObject.CreateInstance<GameModeInfo>()
            .Set("_mode", GameMode.Modes.ELM).Set("_requiredPlayers", 8).Set("_timeForRound", 1000f)
            .Set("_tradeChance", 0).Set("_deathTPDelay", 0f)
            .Set("_states", new System.Collections.Generic.List<State> { scene.InRound, scene.EndOfGame });
        scene.Info.HitCount = hitCount;
        scene.Info.FriendlyFire = friendlyFire;
        scene.Streaks = ScriptableObject.CreateInstance<KillstreakInfo>();
        scene.Streaks.MaxStreak = 3;

        // The interactor the mode spawns, with its server-side parts.
        var csi = EngineHost.CreatePrefab("ClientServerInteractor");
        csi.AddComponent<NetworkObject>();
        var interactor = csi.AddComponent<ClientServerInteractor>();
        interactor.Set("_concedeVoting", csi.AddComponent<ConcedeVoting>())
            .Set("_adminPanelServer", csi.AddComponent<AdminPanelServer>())
            .Set("_mapVotingServer", csi.AddComponent<MapVotingServer>())
            .Set("_tokenSpawner", csi.AddComponent<TagSpawner>())
            .Set("_interactorAvailableEvent", Event("InteractorAvailable"))
            .Set("_interactorInitializedEvent", Event("InteractorInitialized"));

        // The mode prefab points at the mode info and at the interactor template.
        var template = EngineHost.CreatePrefab("ModeELM");
        template.AddComponent<TeamDistributor>();
        template.AddComponent<GameModeELM>().Set("_modeInfo", scene.Info).Set("_clientServerInteractorTemplate", interactor);

        EngineHost.Build(() =>
        {
            var server = new GameObject("Server");
            server.AddComponent<NetworkManager>();
            scene.Transport = server.AddComponent<UnityTransport>();
            scene.Game = server.AddComponent<Game>();
            scene.Game.Set("_gameScenes", ScriptableObject.CreateInstance<GameScenes>());
            var dedicated = server.AddComponent<DedicatedServer>();
            scene.Game.Set("_dedicatedServer", dedicated);
            server.AddComponent<RoomAdmin>().Set("_game", scene.Game);
            // With the default maxDelta of 2, an impact 3 units from the target is dropped.
            server.AddComponent<HitProcessor>().Set("_game", scene.Game).Set("_maxDelta", maxDelta);
        });
        // StartHost needs the NetworkManager created in the Build above.
        NetworkManager.Singleton.StartHost();

        // Game.Init instantiates the room's mode and starts it (the room's options come from the master).
        scene.Mode = Object.Instantiate(template, scene.Game.transform).GetComponent<GameModeELM>();
        scene.Game.Set("_mode", scene.Mode);
        var options = new RoomOptions { Name = "Room", IsPublic = true };
        options.CustomOptions.Add("mst.roomIsPublic", true);
        // Room id 1 matches the Id of the game packet the client connects to below.
        var room = new RoomController(1, options, Mst.Connection);
        scene.Game.DedicatedServer.InitRoomController(room);
        scene.Mode.Init(scene.Game.DedicatedServer, room, ScriptableObject.CreateInstance<PartySettings>());
        // Runs the mode for 0.6 s before creating the teams. SpawnPlayer later adds each player to
        // Mode.TeamA or Mode.TeamB.
        EngineHost.Run(0.6f);
        scene.Mode.TeamDistributor.CreateTeams();

        // The host's client side found this room through the master.
        EngineHost.Build(() =>
        {
            var client = new GameObject("ClientMasterInteractor");
            // connectOnStart is off, so the connector does not connect by itself.
            var connector = client.AddComponent<ClientToMasterConnector>().Set("connectOnStart", false);
            var modes = ScriptableObject.CreateInstance<AllGameModes>().Set("_gameModes", new System.Collections.Generic.List<GameModeInfo> { scene.Info });
            client.AddComponent<ClientMasterInteractor>().Set("_masterConnector", connector).Set("_allModes", modes)
                .Set("_serverFound", Event("ServerFound")).Set("_serverSearchStopped", Event("ServerSearchStopped"));
        });
        var game = new GameInfoPacket { Id = 1, Address = "127.0.0.1:7777", Name = "Room" };
        game.Properties.Set("roomMode", GameMode.Modes.ELM.ToString());
        // The room options above stay public; only this packet property follows privateRoom.
        game.Properties.Set("mst.roomIsPublic", !privateRoom);
        ClientMasterInteractor.Instance.ConnectTo(game, PlayerPrefabType.Player);
        return scene;
    }

    // The player prefab the server spawns for a connecting client.
    public Player SpawnPlayer(TeamName team, Vector3 position)
    {
        // Each call adds a remote client with its own id, which then owns the spawned player. Red
        // goes to TeamA and any other team to TeamB.
        var id = Transport.ConnectRemoteClient();
        var player = BuildPlayer(Streaks, position);
        player.GetComponent<NetworkObject>().SpawnAsPlayerObject(id);
        EngineHost.Step();
        (team == TeamName.Red ? Mode.TeamA : Mode.TeamB).Add(player);
        return player;
    }

    /// <summary>
    /// Static so a player can be built without a running match. streaks becomes the player's
    /// KillstreakInfo.
    /// </summary>
    public static Player BuildPlayer(KillstreakInfo streaks, Vector3 position)
    {
        Player player = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("Player") { tag = "Player" };
            go.transform.position = position;
            go.AddComponent<NetworkObject>();
            go.AddComponent<Rigidbody>();
            player = go.AddComponent<Player>();
            // Turns off the player's use of PlayerPrefs.
            player.usePlayerPrefs = false;
            var data = go.AddComponent<PlayerData>();
            player.Data = data;
            var network = go.AddComponent<NetworkPlayer>();
            network.Data = data;
            var killstreak = go.AddComponent<Killstreak>().Set("_data", data);
            var camera = Child<Camera>(go, "Camera");
            camera.gameObject.AddComponent<TrackedPoseDriver>();
            camera.gameObject.AddComponent<AudioListener>();
            var mover = go.AddComponent<PlayerMover>();
            mover.Data = data;
            mover.locomotionSpeed = 3f;
            mover.sprintMultiplier = 1.5f;
            // Private references of PlayerData set by reflection.
            data.Set("_player", player).Set("_networkPlayer", network).Set("_mover", mover);
            data.Actions = ScriptableObject.CreateInstance<UnityEngine.InputSystem.InputActionAsset>();
            data.constraints = Obj(go, "Constraints");
            Obj(data.constraints, "LeftY");
            Obj(data.constraints, "RightY");
            data.camera = camera;
            data.Rb = go.GetComponent<Rigidbody>();
            data.leftHandController = Child<ActionBasedController>(go, "LeftController").gameObject;
            data.rightHandController = Child<ActionBasedController>(go, "RightController").gameObject;
            data.leftHandInteractor = data.leftHandController.AddComponent<XRDirectInteractor>();
            data.rightHandInteractor = data.rightHandController.AddComponent<XRDirectInteractor>();
            data.leftArmPosConstraint = Child<PositionConstraint>(go, "LeftPos");
            data.leftArmRotConstraint = Child<RotationConstraint>(go, "LeftRot");
            data.rightArmPosConstraint = Child<PositionConstraint>(go, "RightPos");
            data.rightArmRotConstraint = Child<RotationConstraint>(go, "RightRot");
            data.headConstraint = Child<HeadConstraint>(go, "Head").Set("_target", camera.transform);
            data.leftHandCollider = Child<SphereCollider>(go, "LeftHandCollider");
            data.rightHandCollider = Child<SphereCollider>(go, "RightHandCollider");
            data.cameraCollider = camera.gameObject.AddComponent<SphereCollider>();
            // A single capsule Body collider; the invincibility test moves Colliders[0] onto the
            // Player layer.
            data.Colliders = new System.Collections.Generic.List<Collider> { Child<CapsuleCollider>(go, "Body") };
            data.PodHolster = Obj(go, "PodHolster");
            data.MarkerSocket = Child<MarkerSocket>(go, "MarkerSocket");
            data.MarkerSocket.Set("_data", data).Set("_interactable", data.MarkerSocket.gameObject.AddComponent<XRSimpleInteractable>());
            data.Nickname = Child<TMPro.TextMeshPro>(go, "Nickname");
            data.visuals = Obj(go, "Visuals");
            data.ExternalUI = Obj(go, "ExternalUI");
            data.MarkerSocketVisuals = new GameObject("MarkerSocketVisuals");
            data.PodBeltSocketVisuals = new GameObject("PodBeltSocketVisuals");
            data.Trackers = Obj(go, "Trackers");
            var lastHit = Child<LastHitView>(go, "LastHitView");
            lastHit.Set("_lr", Child<LineRenderer>(lastHit.gameObject, "Line")).Set("_hitPos", new GameObject("HitPos"));
            data.LastHitView = lastHit;
            data.Killstreak = killstreak;
            data.KillstreakInfo = streaks;
            data._pingKickMsg = "Ping over _";
            // Sample durations of 1000 s are longer than any test run.
            data.PingValidator = go.AddComponent<PingValidator>().Set("_data", data).Set("_sampleDurationS", 1000f).Set("_hitSampleDurationS", 1000f);
            data.blink = Child<Blink>(go, "Blink");
            // Default threshold; the friendly-fire test lowers it to 1.
            data.TeamKillsThreshold = 3;
            // 100 stamina with a hit cost of 10 gives 90 after one hit.
            go.AddComponent<Stamina>().Set("_player", network).Set("_maxStamina", 100f).Set("_hitCost", 10f);
            // Fills each listed public PlayerData field with a GameEvent of the same name, so
            // every name here must match a public field.
            foreach (var e in new[] { "LocalPlayerAvailable", "LocalPlayerDied", "LocalPlayerRevived", "DamageTaken", "DamageDealt", "OtherPlayerKilled", "ClientSpawnFinished", "ServerPlayerKilled", "PlayerConnected", "OtherPlayerConnected" })
                typeof(PlayerData).GetField(e).SetValue(data, Event(e));
        });
        return player;
    }

    // The mode's start state is entered once the interactor is spawned.
    public void EnterRound() => Xunit.Assert.True(EngineHost.RunUntil(() => Mode.State == InRound, 2f), "the round did not start");

    /// <summary>
    /// The shot origin is the shooter's position. The defaults of rtt 10 and ping 10 are well below
    /// the limits that drop a hit.
    /// </summary>
    public static void Hit(Player shooter, Player target, Vector3 hitPos, ulong rtt = 10, float ping = 10) =>
        shooter.Network.ProcessHitServerRpc(target.OwnerClientId, rtt, ping, shooter.transform.position, hitPos);
}
