/*
 * Builds an in-process dedicated match server for tests and offers helpers that drive it. The
 * constructor makes the mode info asset, links the given State instances into a transition graph
 * and builds the player, interactor and mode prefabs. It registers builders for the common room,
 * map and reload scenes and sets up the master and server objects inside EngineHost.Build.
 * Construct it first and adjust Info if needed, then call Boot, and only then Join players. The
 * scene-built fields (AreaA/B, CounterA/B, Red/BlueChanger) stay null until their scene loads.
 * Helpers such as Loaded, Enter and Jump act as a client would, so tests can step the mode through
 * its states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.XR.Interaction.Toolkit;

namespace MatchFlow
{
    // The dedicated game server as its scenes hold it: a master to register with, the server object
    // (NetworkManager, transport, DedicatedServer, Game, ServerRegister, RoomAdmin ...), a mode template with its
    // GameModeInfo and State assets, the ClientServerInteractor and player prefabs, the common room and a map with two start areas.
    public class MatchServer
    {
        // A client maps a state's type name to its asset through the mode infos in Resources, which ModesInfoProvider
        // reads once per process: it gets a catalogue of every State type before any test runs.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterStatesCatalogue()
        {
            // Makes one instance of every concrete State subclass in State's assembly and
            // registers them under "Modes/Catalogue" as the states list of a fresh GameModeInfo.
            EngineHost.RegisterResource("Modes/Catalogue", ScriptableObject.CreateInstance<GameModeInfo>().Set("_states", typeof(State).Assembly.GetTypes()
                .Where(t => t.IsSubclassOf(typeof(State)) && !t.IsAbstract).Select(t => (State)ScriptableObject.CreateInstance(t)).ToList()));
            // The default argument and the discarded result only serve to force the provider's
            // single read now, once the catalogue is already registered.
            ModesInfoProvider.FindModeInfo(default);
        }

        /// <summary>
        /// These names are both the keys given to EngineHost.RegisterScene and the values handed to
        /// DedicatedServer and ModeFinisher, so the three must stay in step.
        /// </summary>
        public const string CommonRoomScene = "CommonRoom", MapScene = "Map1", ReloadScene = "Reload";
        /// <summary>
        /// Errors gets only LogType.Exception messages, while Logs gets every message. The handler
        /// is never removed, so both lists keep growing for as long as the process runs.
        /// </summary>
        public readonly List<string> Errors = new List<string>();
        public readonly List<string> Logs = new List<string>();
        public GameModeInfo Info;
        public GameObject ServerGo;
        public DedicatedServer Server;
        public ModeFinisher Finisher;
        public Game Game;
        public UnityTransport Transport;
        /// <summary>
        /// The constructor creates these, and the prefabs, receivers and tests share the same
        /// instances; tests subscribe to QuitEvent and RestartEvent to count quits and restarts.
        /// </summary>
        public GameEvent InteractorAvailable, InteractorInitialized, QuitEvent, RestartEvent;
        /// <summary>
        /// BuildMap and BuildCommonRoom assign these when their scenes load.
        /// </summary>
        public StartArea AreaA, AreaB;
        public ReadyPlayersCounter CounterA, CounterB;
        public TeamChanger RedChanger, BlueChanger;
        /// <summary>
        /// Keyed by the exact type passed to the constructor. If a type is passed twice, the later
        /// instance replaces the earlier one.
        /// </summary>
        public Dictionary<Type, State> States = new Dictionary<Type, State>();
        /// <summary>
        /// Invoked only from the first BuildMap call.
        /// </summary>
        public Action MapBuilt;

        /// <summary>
        /// These shortcuts dereference Game.GameMode, so use them only after Boot, which waits for
        /// the mode to exist.
        /// </summary>
        public GameMode Mode => Game.GameMode;
        public ClientServerInteractor Csi => Mode.ClientServerInteractor;
        public Team TeamA => Mode.TeamA;
        public Team TeamB => Mode.TeamB;
        public RoomOptions Options => Server.RoomOptions;

        // modeType: a GameMode subclass; states: the mode's State types in order, each leading to the next
        // (EndOfRound* leads to Preparation and EndOfGame, Preparation back to the round).
        public MatchServer(Type modeType, GameMode.Modes mode, params Type[] states)
        {
            // An exception message lands in both lists.
            Application.logMessageReceived += (text, stack, type) =>
            {
                if (type == LogType.Exception) Errors.Add(text);
                Logs.Add(text);
            };
            // Defaults are 4 required players, 3 points to win and 3 points of advantage, with
            // times in seconds. Tests change these fields after construction and before Boot, for
            // example 6 required players and 1 point to win.
            Info = ScriptableObject.CreateInstance<GameModeInfo>().Set("_mode", mode).Set("_name", mode.ToString())
                .Set("_requiredPlayers", 4).Set("_pointsToWin", 3).Set("_advantageToWin", 3).Set("_inRoomWaitingTime", 30f)
                .Set("_timeForFirstPreparation", 5f).Set("_timeForPreparation", 3f).Set("_timeForPlayersReady", 1f)
                .Set("_timeForRound", 60f).Set("_timeForRoundEnd", 2f).Set("_active", true);
            // There is one instance per type, in the order the types were given, so list[i]
            // matches states[i].
            var list = states.Select(t => (State)ScriptableObject.CreateInstance(t)).ToList();
            for (int i = 0; i < list.Count; i++)
            {
                list[i].name = states[i].Name;
                States[states[i]] = list[i];
                var next = new List<State>();
                // The EndOfRound check comes first. For Elm the trace is WaitingForPlayers →
                // CommonRoomFull → ModeLevelLoaded → FirstPreparation → InRoundELM → EndOfRoundELM
                // → {Preparation, EndOfGame}, then Preparation → InRoundELM, and EndOfGame gets an
                // empty list.
                if (list[i] is EndOfRound)
                {
                    // First throws when nothing matches, so any list holding an EndOfRound also
                    // needs a non-first Preparation and an EndOfGame.
                    next.Add(list.First(s => s is Preparation && !(s is FirstPreparation)));
                    next.Add(list.First(s => s is EndOfGame));
                }
                else if (list[i] is Preparation && !(list[i] is FirstPreparation))
                    next.Add(list.First(s => s is InRound));
                else if (i + 1 < list.Count)
                    next.Add(list[i + 1]);
                // A state that is last and not an EndOfRound or Preparation gets an empty list and
                // has no successor.
                list[i].Set("PossibleNextStates", next);
            }
            Info.Set("_states", list);
            InteractorAvailable = Event("InteractorAvailable");
            InteractorInitialized = Event("InteractorInitialized");
            QuitEvent = Event("ShouldQuit");
            RestartEvent = Event("NetworkRestart");
            // The only map lists only this mode, which fits the _mapsCount of 1 given to
            // MapVotingServer.
            var map = new Map { Name = MapScene, SceneName = MapScene, Modes = new List<GameMode.Modes> { mode } };
            var scenes = ScriptableObject.CreateInstance<GameScenes>().Set("_allMaps", new List<Map> { map });
            var party = ScriptableObject.CreateInstance<PartySettings>();
            // Sets the party's GameConnectionTime to 10 seconds.
            party.GameConnectionTime = 10f;

            var playerPrefab = BuildPlayerPrefab();
            // AC is given the prefab's own NetworkPlayer and a maximum distance of 8.
            var ac = playerPrefab.AddComponent<AC>().Set("_player", playerPrefab.GetComponent<NetworkPlayer>()).Set("_maxDistance", 8f);
            // The InteractorAvailable → AC.InitCSI listener is stored on the prefab, so each
            // player spawned from it carries the same wiring.
            Receiver(playerPrefab, InteractorAvailable, ac, nameof(AC.InitCSI));

            var csiPrefab = EngineHost.CreatePrefab("ClientServerInteractor");
            csiPrefab.AddComponent<NetworkObject>();
            var csi = csiPrefab.AddComponent<ClientServerInteractor>();
            csi.Set("_interactorAvailableEvent", InteractorAvailable).Set("_interactorInitializedEvent", InteractorInitialized)
                .Set("_networkRestartHappenedEvent", RestartEvent).Set("_shouldQuitHappenedEvent", QuitEvent)
                .Set("_xBallBuzzerPressed", Event("XBallBuzzer")).Set("_xBallTeamConceded", Event("XBallConceded"))
                .Set("_mapVotingServer", csiPrefab.AddComponent<MapVotingServer>().Set("_mapsCount", 1))
                .Set("_concedeVoting", csiPrefab.AddComponent<ConcedeVoting>())
                .Set("_adminPanelServer", csiPrefab.AddComponent<AdminPanelServer>())
                .Set("_rpcCallbacks", csiPrefab.AddComponent<RpcCallbacks>())
                .Set("_tokenSpawner", csiPrefab.AddComponent<TagSpawner>())
                .Set("_playerTemplate", playerPrefab).Set("_spectatorTemplate", playerPrefab);

            var modePrefab = EngineHost.CreatePrefab("Mode" + mode);
            var gameMode = (GameMode)modePrefab.AddComponent(modeType);
            gameMode.Set("_clientServerInteractorTemplate", csi).Set("_modeInfo", Info);
            modePrefab.AddComponent<TeamDistributor>();
            modePrefab.AddComponent<ModeStats>().Set("_gameMode", gameMode);
            Info.Set("_template", gameMode);
            // The catalogue of modes holds only this Info, for both ServerRegister and Game.
            var allModes = ScriptableObject.CreateInstance<AllGameModes>().Set("_gameModes", new List<GameModeInfo> { Info });

            EngineHost.RegisterScene(CommonRoomScene, BuildCommonRoom);
            EngineHost.RegisterScene(MapScene, BuildMap);
            EngineHost.RegisterScene(ReloadScene, () => new GameObject("ReloadRoom"));
            // Sets the room mode launch argument to the mode's name.
            Mst.Args.Set(Mst.Args.Names.RoomMode, mode.ToString());

            EngineHost.Build(() =>
            {
                var master = new GameObject("Master");
                master.AddComponent<RoomsModule>();
                master.AddComponent<MasterServerBehaviour>().Set("serverPort", 5000);
                UnityEngine.Object.DontDestroyOnLoad(master);

                var skins = new GameObject("ServerSkinsProvider");
                skins.AddComponent<ServerSkinsProvider>().Set("_allSkins", ScriptableObject.CreateInstance<AllSkins>());

                ServerGo = new GameObject("GameServer");
                ServerGo.AddComponent<NetworkManager>();
                Transport = ServerGo.AddComponent<UnityTransport>();
                // Sets the owner join time limit to 5 seconds.
                Server = ServerGo.AddComponent<DedicatedServer>().Set("_commonRoomScene", CommonRoomScene).Set("_ownerJoinTimeLimit", 5f);
                var register = ServerGo.AddComponent<ServerRegister>().Set("_server", Server).Set("_allModes", allModes);
                Game = ServerGo.AddComponent<Game>().Set("_allModes", allModes).Set("_serverRegister", register)
                    .Set("_dedicatedServer", Server).Set("_gameScenes", scenes).Set("_partySettings", party);
                var validator = ServerGo.AddComponent<GameVersionValidator>();
                ServerGo.AddComponent<CustomLayoutServer>().Set("_gameScenes", scenes);
                var admin = ServerGo.AddComponent<RoomAdmin>().Set("_game", Game);
                // The reload waits 1 second, is limited to 2 reloads and kicks players that have
                // not reported loading within 3 seconds. ModeFinisherTests rely on these timings.
                Finisher = ServerGo.AddComponent<ModeFinisher>().Set("_game", Game).Set("_reloadDelay", 1f).Set("_reloadsAmountLimit", 2)
                    .Set("_reloadScene", ReloadScene).Set("_playersLoadingTimeout", 3f).Set("_versionValidator", validator);
                var connector = ServerGo.AddComponent<ClientToMasterConnector>().Set("serverPort", 5000);
                // The client's master interactor that the host's client half reads its mode info from.
                new GameObject("ClientMasterInteractor").AddComponent<ClientMasterInteractor>().Set("_masterConnector", connector)
                    .Set("_versionValidator", validator).Set("_modeInfo", Info).Set("_gameInfo", new GameInfoPacket())
                    .Set("_masterConnectionClosed", Event("MasterConnectionClosed"));
                // RoomAdmin's OnCSIAvailable listener sits on the server object, so it does not
                // depend on any scene.
                Receiver(ServerGo, InteractorAvailable, admin, nameof(RoomAdmin.OnCSIAvailable));
            });
        }

        /// <summary>
        /// Each call makes a new asset. Receiver matches entries by this name, so two different
        /// events with the same name would share one entry on a receiver.
        /// </summary>
        public static GameEvent Event(string name)
        {
            var e = ScriptableObject.CreateInstance<GameEvent>();
            e.name = name;
            return e;
        }

        // An EventsReceiver on the object, mapping a GameEvent to a UnityEvent as the scene wires it.
        public static void Receiver(GameObject go, GameEvent gameEvent, UnityEngine.Object target, string method)
        {
            // Reuses the object's existing EventsReceiver, so several Receiver calls build up a
            // single component.
            var receiver = go.GetComponent<EventsReceiver>() ?? go.AddComponent<EventsReceiver>();
            var entry = receiver.UnityEvents.FirstOrDefault(e => e.Name == gameEvent.name);
            // A null Name marks the no-match case. Only then is the event added to _eventsToListen
            // and a new entry created, so an event is listened to once per receiver.
            if (entry.Name == null)
            {
                receiver.Get<List<GameEvent>>("_eventsToListen").Add(gameEvent);
                entry = new EventsReceiver.UnityGameEvent { Name = gameEvent.name, Event = new UnityEvent() };
                receiver.UnityEvents.Add(entry);
            }
            // entry.Event is the same UnityEvent object that is stored in UnityEvents, so this
            // listener reaches the receiver whether the entry was found or just created.
            entry.Event.AddPersistentListener(target, method);
        }

        private void BuildCommonRoom()
        {
            var room = new GameObject("CommonRoom");
            room.AddComponent<CommonRoom>();
            // Each changer targets a fixed team: red for one, blue for the other.
            RedChanger = Trigger<TeamChanger>("RedChanger").Set("_target", TeamName.Red);
            BlueChanger = Trigger<TeamChanger>("BlueChanger").Set("_target", TeamName.Blue);
            var validator = new GameObject("TeamChangeValidator").AddComponent<TeamChangeValidator>()
                .Set("_redChanger", RedChanger).Set("_blueChanger", BlueChanger);
            // The three listeners share the room's single InteractorAvailable entry.
            Receiver(room, InteractorAvailable, RedChanger, nameof(TeamChanger.InitInteractor));
            Receiver(room, InteractorAvailable, BlueChanger, nameof(TeamChanger.InitInteractor));
            Receiver(room, InteractorAvailable, validator, nameof(TeamChangeValidator.InitInteractor));
            CounterA = Trigger<ReadyPlayersCounter>("ReadyAreaRed");
            CounterB = Trigger<ReadyPlayersCounter>("ReadyAreaBlue");
            // The checker holds both ready counters, the red one as team A and the blue one as
            // team B.
            new GameObject("ReadyPlayersChecker").AddComponent<ReadyPlayersChecker>().Set("_teamACounter", CounterA).Set("_teamBCounter", CounterB);
        }

        /// <summary>
        /// Enter and Exit fire the colliders this helper creates as triggers.
        /// </summary>
        private static T Trigger<T>(string name) where T : Component
        {
            var go = new GameObject(name);
            go.AddComponent<BoxCollider>().isTrigger = true;
            return go.AddComponent<T>();
        }

        // Under host semantics the clients' ClientRpc that loads the map also runs here: that second copy is the
        // clients' own view of the map and is left empty.
        private void BuildMap()
        {
            // The guard means AreaA, AreaB and MapBuilt are set or fired once per MatchServer; any
            // later load of the map scene builds nothing.
            if (AreaA != null) return;
            // Red is A at z = -20 and Blue is B at z = +20. In ELM the mid-game joiner is expected
            // at B's point 1, which is world (2, 0, 20).
            AreaA = Area(TeamName.Red, Color.red, new Vector3(0, 0, -20));
            AreaB = Area(TeamName.Blue, Color.blue, new Vector3(0, 0, 20));
            // Only MIVOBEX gets a TeamButton on each start area.
            if (Info.Mode == GameMode.Modes.MIVOBEX)
                foreach (var area in new[] { AreaA, AreaB })
                    area.TeamButton = area.gameObject.AddComponent<TeamButton>().Set("_startArea", area);
            MapBuilt?.Invoke();
        }

        private static StartArea Area(TeamName team, Color color, Vector3 at)
        {
            var go = new GameObject("StartArea" + team);
            go.transform.position = at;
            var area = go.AddComponent<StartArea>();
            area.Team = team;
            area.TeamColor = color;
            area.ColorName = team.ToString();
            area.StartPoints = new List<Point>();
            // Three points at local x 0, 2 and 4; for an area at (0,0,20) they land at x 0, 2 and
            // 4 with z 20.
            for (int i = 0; i < 3; i++)
            {
                var point = new GameObject("Point" + i).AddComponent<Point>();
                point.transform.SetParent(go.transform);
                point.transform.localPosition = new Vector3(i * 2, 0, 0);
                area.StartPoints.Add(point);
            }
            // The rest area is 10 units behind the start area, so for A at z = -20 it sits at z =
            // -30.
            var rest = new GameObject("RestArea").AddComponent<RestArea>();
            rest.transform.SetParent(go.transform);
            rest.transform.localPosition = new Vector3(0, 0, -10);
            area.RestArea = rest;
            return area;
        }

        /// <summary>
        /// Creates a child GameObject named name under parent and returns the added component.
        /// </summary>
        private static T Add<T>(GameObject parent, string name) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform);
            return go.AddComponent<T>();
        }

        // The player prefab with the parts the server (and the host's client half) touches, and its marker and pod prefabs.
        private static GameObject BuildPlayerPrefab()
        {
            var root = EngineHost.CreatePrefab("Player");
            root.AddComponent<NetworkObject>();
            var player = root.AddComponent<Player>();
            var data = root.AddComponent<PlayerData>();
            var network = root.AddComponent<NetworkPlayer>();
            var animator = root.AddComponent<PlayerAnimator>();
            var mover = root.AddComponent<PlayerMover>();
            // A single PlayerData is shared by Player, NetworkPlayer, PlayerAnimator and
            // PlayerMover.
            player.Data = network.Data = animator.Data = mover.Data = data;
            animator._mover = mover;
            data.Set("_player", player).Set("_networkPlayer", network).Set("_mover", mover);
            data.playerAnimator = animator;
            data.animator = root.AddComponent<Animator>();
            data.Rb = root.AddComponent<Rigidbody>();
            data.Actions = ScriptableObject.CreateInstance<UnityEngine.InputSystem.InputActionAsset>();
            // Each of the three action maps gets a Move action and a Turn action.
            foreach (var name in new[] { "XRI HMD", "XRI LeftHand", "XRI RightHand" })
            {
                data.Actions.AddActionMap(name).AddAction("Move");
                data.Actions.FindActionMap(name).AddAction("Turn");
            }
            data.camera = Add<Camera>(root, "Camera");
            data.camera.gameObject.AddComponent<UnityEngine.SpatialTracking.TrackedPoseDriver>();
            data.camera.gameObject.AddComponent<AudioListener>();
            data.cameraCollider = data.camera.gameObject.AddComponent<SphereCollider>();
            data.leftHandInteractor = Add<XRDirectInteractor>(root, "LeftHand");
            data.rightHandInteractor = Add<XRDirectInteractor>(root, "RightHand");
            data.leftHandController = data.leftHandInteractor.gameObject;
            data.rightHandController = data.rightHandInteractor.gameObject;
            foreach (var hand in new[] { data.leftHandController, data.rightHandController })
                hand.AddComponent<ActionBasedController>();
            data.leftHandCollider = data.leftHandController.AddComponent<SphereCollider>();
            data.rightHandCollider = data.rightHandController.AddComponent<SphereCollider>();
            data.constraints = Add<Transform>(root, "Constraints").gameObject;
            Add<Transform>(data.constraints, "LeftY");
            Add<Transform>(data.constraints, "RightY");
            var arms = Add<HeadConstraint>(root, "Arms");
            data.headConstraint = arms;
            // Left and right arm share one position constraint and one rotation constraint, all on
            // the Arms object.
            data.leftArmPosConstraint = data.rightArmPosConstraint = arms.gameObject.AddComponent<UnityEngine.Animations.PositionConstraint>();
            data.leftArmRotConstraint = data.rightArmRotConstraint = arms.gameObject.AddComponent<UnityEngine.Animations.RotationConstraint>();
            data.HUD = Add<Transform>(root, "HUD").gameObject;
            data.statusBarInteractor = Add<StatusBarInteractor>(data.HUD, "StatusBarInteractor");
            data.StatusBar = Add<StatusBar>(data.HUD, "StatusBar");
            data.Scoreboard = Add<Scoreboard>(data.HUD, "Scoreboard");
            data.ScoreboardCamera = Add<Camera>(data.HUD, "ScoreboardCamera");
            // Each named field gets an empty child GameObject.
            foreach (var field in new[] { "ExternalUI", "MarkerSocketVisuals", "PodBeltSocketVisuals", "visuals", "playerModel", "Trackers", "TrackersContainer", "PodHolster" })
                data.Set(field, Add<Transform>(root, field).gameObject);
            data.MarkerSocket = Add<MarkerSocket>(root, "MarkerSocket");
            var blink = Add<Blink>(root, "Blink");
            data.blink = blink.Set("_masterSound", new UnityEngine.Audio.AudioMixer()).Set("_icons", new List<Texture2D> { new Texture2D() });
            foreach (var field in new[] { "_topPlane", "_bottomPlane", "_iconImage", "_scoreboardRT" })
                blink.Set(field, Add<RawImage>(blink.gameObject, field));
            foreach (var field in new[] { "_eyesClosing", "_eyesClosed", "_eyesOpening" })
                blink.Set(field, Event(field));
            data.VRIK = animator.vrik = Add<RootMotion.FinalIK.VRIK>(root, "VRIK");
            var belt = Add<PodBelt>(root, "PodBelt");
            // Three sockets and three dummies, matching the default capacity of 3 set below.
            var sockets = Enumerable.Range(0, 3).Select(i => Add<PlayerSocket>(belt.gameObject, "Socket" + i)).ToList();
            var dummies = Enumerable.Range(0, 3).Select(i => Add<Transform>(belt.gameObject, "Dummy" + i)).ToList();
            data.PodBelt = belt.Set("_player", player).Set("_mover", mover).Set("_podSockets", sockets).Set("_podDummies", dummies).Set("_defaultCapacity", 3);
            var sphere = Add<SphereCollider>(root, "RootCollider");
            data.rootCollider = sphere.gameObject.AddComponent<RootCollider>().Set("_player", player).Set("_sphereCollider", sphere);
            data.Nickname = Add<TMPro.TextMeshPro>(root, "Nickname");
            // Each player event is a fresh asset named after its field.
            foreach (var field in new[] { "PlayerConnected", "LocalPlayerAvailable", "ClientSpawnFinished", "LocalPlayerRevived", "LocalPlayerDied",
                "MoveToPointHappened", "ServerPlayerKilled", "MidGameJoinInitFinished" })
                data.Set(field, Event(field));

            // The marker prefab, with its loader, grabs and physics box, becomes
            // data.markerTemplate.
            var marker = EngineHost.CreatePrefab("Marker");
            marker.AddComponent<NetworkObject>();
            marker.AddComponent<Rigidbody>();
            marker.AddComponent<XRGrabInteractable>();
            var loader = Add<Paintball_Loader>(marker, "Loader");
            loader.animator = loader.gameObject.AddComponent<Animator>();
            loader.balls = Add<Transform>(loader.gameObject, "Balls").gameObject;
            data.markerTemplate = marker.AddComponent<Paintball_Marker>().Set("_secondHandGrab", Add<XRGrabInteractable>(marker, "SecondHandGrab").gameObject)
                .Set("_physicsBox", Add<MarkerBox>(marker, "PhysicsBox")).Set("_grabDirectionManager", marker.AddComponent<MarkerGrabDirectionManager>());
            var pod = EngineHost.CreatePrefab("Pod");
            pod.AddComponent<NetworkObject>();
            pod.AddComponent<Rigidbody>();
            var shake = pod.AddComponent<ShakeSoundPerformer>();
            shake.AudioSource = pod.AddComponent<AudioSource>();
            // The pod prefab becomes data.podTemplate, with maxUnuseTime set to 600.
            data.podTemplate = pod.AddComponent<Paintball_Pod>().Set("maxUnuseTime", 600f).Set("_interactable", pod.AddComponent<XRGrabInteractable>())
                .Set("shakeSoundPerformer", shake).Set("_shellSkin", pod.AddComponent<PaintballSkin>())
                .Set("particles", Add<ParticleSystem>(pod, "Particles")).Set("networkParticles", Add<ParticleSystem>(pod, "NetworkParticles"));
            return root;
        }

        // Boots the server: registers with the master, starts, loads the common room and creates the mode.
        public MatchServer Boot()
        {
            // Host mode: the server's process is also a client, so the clients' halves of the RPC handshakes run here.
            ServerGo.GetComponent<NetworkManager>().StartHost();
            // Throws if the mode or its first state is not set within 20 seconds.
            Assert(EngineHost.RunUntil(() => Game.GameMode != null && Mode.State != null, 20f), "the mode did not start");
            return this;
        }

        // A client connects and asks the interactor to spawn its player, as the client's interactor does on spawn.
        public Player Join()
        {
            // ConnectRemoteClient returns the client id. The spawn request is invoked directly
            // here, as the server would receive it.
            var id = Transport.ConnectRemoteClient();
            Csi.RequestSpawnServerRpc(id, PlayerPrefabType.Player);
            EngineHost.Step();
            // Relies on the spawn completing within the single step above; the lookup reads that
            // client's PlayerObject.
            return NetworkManager.Singleton.ConnectedClients[id].PlayerObject.GetComponent<Player>();
        }

        /// <summary>
        /// Disconnects the transport connection whose id is the player's owner client id.
        /// </summary>
        public void Leave(Player player) => Transport.DisconnectRemoteClient(player.OwnerClientId);

        /// <summary>
        /// The Elm state types, in the order that gives the transition trace in the constructor.
        /// </summary>
        public static MatchServer Elm() => new MatchServer(typeof(GameModeELM), GameMode.Modes.ELM, typeof(WaitingForPlayers), typeof(CommonRoomFull),
            typeof(ModeLevelLoaded), typeof(FirstPreparation), typeof(InRoundELM), typeof(EndOfRoundELM), typeof(Preparation), typeof(EndOfGame));

        // Runs an action as the player's own client process would.
        public static void AsClient(Player player, Action action) => NetworkManager.Singleton.ActAsClient(player.OwnerClientId, action);

        /// <summary>
        /// Reports, from the player's client side, that the mode level has loaded.
        /// </summary>
        public static void Loaded(Player player) => AsClient(player, () => player.Network.UpdateNetworkModeLevelLoaded(true));

        // The dev trigger: a player asks the server to leave the waiting room now.
        public void ToModeLevel(Player player)
        {
            player.Network.TriggerTransitionToModeLevel();
            // Throws unless ModeLevelLoaded is reached within 3 seconds.
            Assert(RunUntilState<ModeLevelLoaded>(3f), "no mode level");
        }

        // Boots, joins the players, loads the level for all of them and runs into the first round.
        public Player[] StartMatch(int players = 2)
        {
            // Only the first joiner sends the trigger, so the default of 2 players can start
            // although Info asks for 4. Every joiner then reports loaded.
            Boot();
            var joined = Enumerable.Range(0, players).Select(_ => Join()).ToArray();
            ToModeLevel(joined[0]);
            foreach (var p in joined) Loaded(p);
            // Waits up to 30 seconds. The failure message names the state the mode is stuck in.
            Assert(EngineHost.RunUntil(() => Mode.State is InRound, 30f), "no round: " + Mode.State.name);
            return joined;
        }

        /// <summary>
        /// The kill goes through the victim's NetworkPlayer with both NetworkPlayers.
        /// </summary>
        public static void Kill(Player victim, Player shooter) => victim.Network.Kill(victim.Network, shooter.Network);

        // The master forwards a player's (or a party's) request to join this room.
        public ResponseStatus JoinRequest(int mstId, int partySize)
        {
            // The request goes through the master's peer for this server's own master connection,
            // as if the master forwarded it.
            var master = UnityEngine.Object.FindObjectOfType<MasterServerBehaviour>();
            ResponseStatus status = ResponseStatus.Default;
            // The payload is "mstId;;X;partySize", where X is 7 when partySize > 1 and -1
            // otherwise; the second field is empty.
            master.GetPeer(Mst.Connection.Peer.Id).SendMessage(MstOpCodes.JoinRoomRequest, $"{mstId};;{(partySize > 1 ? 7 : -1)};{partySize}", (s, m) => status = s);
            // If no reply arrives within 1 second, the result stays ResponseStatus.Default.
            EngineHost.RunUntil(() => status != ResponseStatus.Default, 1f);
            return status;
        }

        /// <summary>
        /// The lookup uses the exact type, so State&lt;Preparation&gt;() returns the Preparation
        /// instance, not FirstPreparation. A type not passed to the constructor throws.
        /// </summary>
        public T State<T>() where T : State => (T)States[typeof(T)];

        public bool RunUntilState<T>(float seconds) where T : State => EngineHost.RunUntil(() => Mode.State is T, seconds);

        // Sends the player's jump as the network animator carries it to the server.
        public static void Jump(Player player)
        {
            // Setting false and then true on separate steps makes the parameter change between
            // frames.
            player.Data.animator.SetBool("IsJumping", false);
            EngineHost.Step();
            player.Data.animator.SetBool("IsJumping", true);
            EngineHost.Step();
        }

        /// <summary>
        /// SendMessage calls OnTriggerEnter on the trigger object's components with the player's
        /// root collider, as a physics contact would.
        /// </summary>
        public static void Enter(Component trigger, Player player) => trigger.gameObject.SendMessage("OnTriggerEnter", player.Data.rootCollider.GetComponent<Collider>());

        public static void Exit(Component trigger, Player player) => trigger.gameObject.SendMessage("OnTriggerExit", player.Data.rootCollider.GetComponent<Collider>());

        private static void Assert(bool condition, string message)
        {
            // Failures are thrown as exceptions, so helpers stop the test at the first failed
            // wait.
            if (!condition) throw new Exception(message);
        }
    }
}
