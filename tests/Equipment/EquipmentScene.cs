/*
 * Builds the game's marker, pod and player rigs in code. Public component fields are assigned
 * directly, and private ones through chained Set calls. Server and Join then give the online tests
 * a dedicated server and one connected client. Server must get a player prefab already filled in
 * by Player, because Join returns the Player component of the object spawned from that prefab.
 * Logs collects Application log messages only after Listen has been called.
 */
using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.XR.Interaction.Toolkit;

// The player rig, marker and pod prefabs as the game's prefabs hold them, and a dedicated server to spawn them on.
public static class EquipmentScene
{
    /// <summary>
    /// Shared by every test. Each entry reads "Type: text", so a warning "x" is stored as "Warning:
    /// x".
    /// </summary>
    public static readonly List<string> Logs = new List<string>();

    // Application's listeners go with each engine reset: a test listens again.
    public static void Listen()
    {
        Logs.Clear();
        // Each call adds another listener, so calling Listen twice between resets would record
        // every message twice.
        Application.logMessageReceived += (text, stack, type) => Logs.Add(type + ": " + text);
    }

    /// <summary>
    /// 10 samples at 1000 Hz on one channel, not streamed: a 0.01 s clip, enough to give every
    /// audio array a non-empty entry.
    /// </summary>
    public static AudioClip Clip() => AudioClip.Create("clip", 10, 1, 1000, false);

    /// <summary>
    /// The new object starts at the world origin with default rotation, so any offset has to be set
    /// after this call.
    /// </summary>
    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform);
        return go;
    }

    static T Child<T>(GameObject parent, string name) where T : Component => Child(parent, name).AddComponent<T>();

    public static ColorSkinItem Skin(Color color)
    {
        var skin = ScriptableObject.CreateInstance<ColorSkinItem>();
        skin.Color = color;
        return skin;
    }

    /// <summary>
    /// The spread curve runs from (0,0) to (1,0), so it returns zero spread for every input. The
    /// default capacity of 20 is the amount an offline loader starts with in LoaderTests.
    /// </summary>
    public static MarkerStats Stats(int capacity = 20)
    {
        var stats = ScriptableObject.CreateInstance<MarkerStats>();
        stats.FireRate = 10;
        stats.LoaderCapacity = capacity;
        stats.MuzzleEnergy = 100;
        stats.SpreadCurve = AnimationCurve.Linear(0, 0, 1, 0);
        return stats;
    }

    // The marker prefab: root with NetworkObject, grab interactable, loader, barrel, second-hand grab.
    public static Paintball_Marker Marker(GameObject go, MarkerStats stats)
    {
        go.layer = LayerMask.NameToLayer("Marker");
        go.AddComponent<NetworkObject>();
        go.AddComponent<Rigidbody>();
        // Added before the barrel, so GetComponentInChildren<BoxCollider> on the marker finds this
        // child first, not the barrel trigger.
        Child<BoxCollider>(go, "GrabCollider");
        go.AddComponent<XRGrabInteractable>();
        go.AddComponent<EquipmentSkin>();
        // Two offline colour skins on the root, one for the shell category and one for the paint
        // category.
        go.AddComponent<ColorSkinOffline>().Set("_category", ItemCategory.PaintballShell);
        go.AddComponent<ColorSkinOffline>().Set("_category", ItemCategory.PaintballPaint);
        var second = Child<XRSimpleInteractable>(go, "SecondHandGrab");
        var loader = Child<Paintball_Loader>(go, "Loader");
        loader.balls = Child<MeshRenderer>(loader.gameObject, "Balls").gameObject;
        loader.Visuals = Child(loader.gameObject, "LoaderVisuals");
        loader.ballsParticles = Child<ParticleSystem>(loader.gameObject, "BallsParticles");
        loader.NetworkBallsParticles = Child<ParticleSystem>(loader.gameObject, "NetworkBallsParticles");
        // Each particle system gets a single burst of 10 particles at time 0, stored at burst
        // index 0.
        loader.ballsParticles.emission.SetBurst(0, new ParticleSystem.Burst(0f, 10));
        loader.NetworkBallsParticles.emission.SetBurst(0, new ParticleSystem.Burst(0f, 10));
        loader.animator = loader.gameObject.AddComponent<Animator>();
        loader.ballsCount = Child<TMPro.TextMeshPro>(loader.gameObject, "Count");
        loader.audioSource = loader.gameObject.AddComponent<AudioSource>();
        loader.drain = new[] { Clip() };
        loader.popOpen = new[] { Clip() };
        // The shaker plays through the loader's own AudioSource rather than a separate one.
        loader._shakesoundperf = Shaker(loader.gameObject, loader.audioSource);
        var barrel = Child<Paintball_Barrel>(go, "Barrel");
        // This trigger collider is also handed to the marker as _barrelCollider, so the barrel and
        // the marker share one collider.
        var trigger = barrel.gameObject.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        barrel.Set("_muzzle", Child(barrel.gameObject, "Muzzle").transform).Set("_particles", barrel.gameObject.AddComponent<ParticleSystem>())
            .Set("_audioSource", barrel.gameObject.AddComponent<AudioSource>()).Set("_clips", new[] { Clip() });
        // One Visuals child serves as both _transform and _visuals.
        var visuals = Child(go, "Visuals");
        // Set returns the component, so the marker's private fields are assigned in a single chain
        // and the result is the marker itself.
        var marker = go.AddComponent<Paintball_Marker>()
            .Set("_stats", stats).Set("_transform", visuals).Set("_visuals", visuals)
            .Set("_barrelPlug", Child(go, "Plug")).Set("_secondHandGrab", second.gameObject).Set("_barrelCollider", trigger)
            .Set("_shotHappened", ScriptableObject.CreateInstance<GameEvent>()).Set("_physicsBox", Child<MarkerBox>(go, "PhysicsBox"))
            .Set("_grabDirectionManager", go.AddComponent<MarkerGrabDirectionManager>());
        marker.animator = go.AddComponent<Animator>();
        return marker;
    }

    static ShakeSoundPerformer Shaker(GameObject go, AudioSource source)
    {
        var shake = go.AddComponent<ShakeSoundPerformer>();
        shake.AudioSource = source;
        shake.ManyBallsSounds = new[] { Clip() };
        shake.FewBallsSounds = new[] { Clip() };
        return shake;
    }

    /// <summary>
    /// Each call creates a new prefab through EngineHost, so callers that instantiate it get a
    /// separate template every time.
    /// </summary>
    public static FillBall FillBallPrefab()
    {
        var go = EngineHost.CreatePrefab("FillBall");
        go.layer = LayerMask.NameToLayer("Loader");
        go.AddComponent<SphereCollider>();
        // _rb points at the ball's own Rigidbody.
        return go.AddComponent<FillBall>().Set("_rb", go.AddComponent<Rigidbody>());
    }

    // The pod prefab: grab interactable, lid animator, balls model, shell/paint skins, spawn point for fill balls.
    public static Paintball_Pod Pod(GameObject go, int capacity = 100, int fillBalls = 4, float maxUnuseTime = 30f)
    {
        go.layer = LayerMask.NameToLayer("Pod");
        go.AddComponent<NetworkObject>();
        go.AddComponent<Rigidbody>();
        var col = go.AddComponent<BoxCollider>();
        var grab = go.AddComponent<XRGrabInteractable>();
        var source = go.AddComponent<AudioSource>();
        // The start skins are a red shell and a blue paint, each a fresh ColorSkinItem.
        var shell = go.AddComponent<PaintballSkin>().Set("_category", ItemCategory.PaintballShell).Set("_startSkin", Skin(Color.red));
        var paint = go.AddComponent<PaintballSkin>().Set("_category", ItemCategory.PaintballPaint).Set("_startSkin", Skin(Color.blue));
        var balls = Child<MeshRenderer>(go, "Balls");
        // The box collider is the only entry in _colliders, and the single Balls renderer is the
        // only entry in _ballsRenderers.
        var pod = go.AddComponent<Paintball_Pod>()
            .Set("fillBallTemplate", FillBallPrefab()).Set("_colliders", new List<Collider> { col }).Set("fillBallsAmount", fillBalls)
            .Set("fillBallsForce", 1f).Set("ballsSpawnPoint", Child(go, "Spout").transform).Set("visual", Child(go, "Visual"))
            .Set("grabVolume", Child(go, "GrabVolume")).Set("particles", Child<ParticleSystem>(go, "Particles"))
            .Set("networkParticles", Child<ParticleSystem>(go, "NetworkParticles")).Set("ballsModel", balls.gameObject)
            .Set("_ballsRenderers", new List<Renderer> { balls }).Set("maxUnuseTime", maxUnuseTime).Set("_interactable", grab)
            .Set("shakeSoundPerformer", Shaker(go, source)).Set("_shellSkin", shell).Set("_paintSkin", paint);
        // capacity, animator, audioSource and the clip arrays are public fields, so they are
        // assigned directly instead of through Set.
        pod.capacity = capacity;
        pod.animator = go.AddComponent<Animator>();
        pod.audioSource = source;
        pod.drain = new[] { Clip() };
        pod.popOpen = new[] { Clip() };
        return pod;
    }

    // The player prefab: Player, PlayerData, NetworkPlayer, mover, hands, marker socket and a pod belt with its sockets.
    public static Player Player(GameObject root, int sockets = 3, int capacity = 2)
    {
        root.AddComponent<NetworkObject>();
        root.AddComponent<Rigidbody>();
        root.AddComponent<Animator>();
        var player = root.AddComponent<Player>();
        var data = root.AddComponent<PlayerData>();
        var network = root.AddComponent<NetworkPlayer>();
        var animator = root.AddComponent<PlayerAnimator>();
        var mover = root.AddComponent<PlayerMover>();
        player.Data = data;
        // Turned off so the player does not use PlayerPrefs.
        player.usePlayerPrefs = false;
        player.markerSnapDistance = 5f;
        network.Data = data;
        animator.Data = data;
        animator._mover = mover;
        mover.Data = data;
        // PlayerData links back to the Player, NetworkPlayer and mover that hold it as Data.
        data.Set("_player", player).Set("_networkPlayer", network).Set("_mover", mover);
        data.playerAnimator = animator;
        data.animator = root.GetComponent<Animator>();
        data.Rb = root.GetComponent<Rigidbody>();
        data.BuildInfo = ScriptableObject.CreateInstance<PopupBuildInfo>();
        data.Actions = ScriptableObject.CreateInstance<UnityEngine.InputSystem.InputActionAsset>();
        // Three action maps, the HMD and both hands, each given the same five actions: Move, Turn,
        // Activate, Rest and Select.
        foreach (var name in new[] { "XRI HMD", "XRI LeftHand", "XRI RightHand" })
        {
            var map = data.Actions.AddActionMap(name);
            map.AddAction("Move");
            map.AddAction("Turn");
            map.AddAction("Activate");
            map.AddAction("Rest");
            map.AddAction("Select");
        }
        var cam = Child(root, "Camera");
        data.camera = cam.AddComponent<Camera>();
        cam.AddComponent<UnityEngine.SpatialTracking.TrackedPoseDriver>();
        cam.AddComponent<AudioListener>();
        data.cameraCollider = cam.AddComponent<SphereCollider>();
        data.leftHandController = Child(root, "LeftHand");
        data.leftHandController.AddComponent<ActionBasedController>();
        data.rightHandController = Child(root, "RightHand");
        data.rightHandController.AddComponent<ActionBasedController>();
        data.leftHandInteractor = data.leftHandController.AddComponent<XRDirectInteractor>();
        data.rightHandInteractor = data.rightHandController.AddComponent<XRDirectInteractor>();
        data.leftHandCollider = data.leftHandController.AddComponent<SphereCollider>();
        data.rightHandCollider = data.rightHandController.AddComponent<SphereCollider>();
        data.constraints = Child(root, "Constraints");
        Child(data.constraints, "LeftY");
        Child(data.constraints, "RightY");
        var arms = Child(root, "Arms");
        // All four arm constraints share the one Arms object, so they are told apart only by which
        // PlayerData field holds each.
        data.leftArmPosConstraint = arms.AddComponent<UnityEngine.Animations.PositionConstraint>();
        data.leftArmRotConstraint = arms.AddComponent<UnityEngine.Animations.RotationConstraint>();
        data.rightArmPosConstraint = arms.AddComponent<UnityEngine.Animations.PositionConstraint>();
        data.rightArmRotConstraint = arms.AddComponent<UnityEngine.Animations.RotationConstraint>();
        data.headConstraint = arms.AddComponent<HeadConstraint>().Set("_target", cam.transform);
        data.debugView = Child<DebugView>(root, "DebugView").Set("_text", Child<TMPro.TextMeshPro>(root, "DebugText"));
        data.ClearenceCheck = Child<ClearenceCheck>(root, "ClearenceCheck");
        // A flat curve with value 1 at both ends, so height never scales speed.
        mover.SpeedCurveByHeight = AnimationCurve.Linear(0, 1, 1, 1);
        // Runs for the left hand first, then the right. Each hand controller gets its own
        // CustomHandAnimator and Animator, and the animator is registered with the PlayerAnimator
        // on the matching side.
        foreach (var left in new[] { true, false })
        {
            var hand = (left ? data.leftHandController : data.rightHandController).AddComponent<CustomHandAnimator>();
            hand.isLeftHand = left;
            hand._data = data;
            hand._animator = hand.gameObject.AddComponent<Animator>();
            if (left) animator._leftHand = hand;
            else animator._rightHand = hand;
        }
        data.HUD = Child(root, "HUD");
        data.ExternalUI = Child(root, "ExternalUI");
        data.MarkerSocketVisuals = Child(root, "MarkerSocketVisuals");
        data.PodBeltSocketVisuals = Child(root, "PodBeltSocketVisuals");
        data.visuals = Child(root, "Visuals");
        data.playerModel = Child(root, "Model");
        data.Trackers = Child(root, "Trackers");
        data.TrackersContainer = Child(root, "TrackersContainer");
        data.PodHolster = Child(root, "PodHolster");
        var socketGo = Child(root, "MarkerSocket");
        // Placed 0.3 to the side and 1 up from the root.
        socketGo.transform.localPosition = new Vector3(0.3f, 1f, 0);
        var markerSocket = socketGo.AddComponent<MarkerSocket>().Set("_data", data)
            .Set("_interactable", Child<XRSimpleInteractable>(socketGo, "SocketGrab")).Set("Socket", Interactor(socketGo));
        data.MarkerSocket = markerSocket;
        var blink = Child(root, "Blink");
        data.blink = blink.AddComponent<Blink>().Set("_topPlane", Child<UnityEngine.UI.RawImage>(blink, "Top"))
            .Set("_bottomPlane", Child<UnityEngine.UI.RawImage>(blink, "Bottom"));
        var vrik = Child<RootMotion.FinalIK.VRIK>(root, "VRIK");
        animator.vrik = vrik;
        data.VRIK = vrik;
        var belt = Child(root, "PodBelt");
        var podSockets = new List<PlayerSocket>();
        var dummies = new List<Transform>();
        // With the default of three sockets they sit at local x = 0, 1 and 2 on the belt. Each
        // socket is paired with a Dummy child added at the same index.
        for (int i = 0; i < sockets; i++)
        {
            var s = Child(belt, "Socket" + i);
            s.transform.localPosition = new Vector3(i, 0, 0);
            var socket = s.AddComponent<PlayerSocket>();
            // Passing the socket wires its OnSelectEntered and OnSelectExited to the interactor's
            // select events.
            socket.Set("Socket", Interactor(s, socket));
            podSockets.Add(socket);
            dummies.Add(Child(belt, "Dummy" + i).transform);
        }
        var hud = Child<HUDBelt>(belt, "HUDBelt");
        hud.Follow = hud.gameObject.AddComponent<Smooth_Follow>();
        hud.Follow.to = Child(root, "HUDShow").transform;
        hud.FollowHide = Child(root, "HUDHide").transform;
        hud.Trigger = Child<HUDBeltTrigger>(hud.gameObject, "Trigger");
        hud.Visuals = Child(hud.gameObject, "Visuals");
        // An empty models array, so the HUD belt shows no models.
        hud.models = new GameObject[0];
        // The scale curve goes linearly from 0 to 1, played over the 0.1 s Duration.
        hud.ScaleCurve = AnimationCurve.Linear(0, 0, 1, 1);
        hud.Duration = 0.1f;
        // _podSockets and _podDummies are filled in the same loop, so index i of one matches index
        // i of the other. _defaultCapacity takes the capacity argument, 2 by default.
        data.PodBelt = belt.AddComponent<PodBelt>().Set("_player", player).Set("_mover", mover).Set("_podSockets", podSockets)
            .Set("_podDummies", dummies).Set("_defaultCapacity", capacity).Set("_HUDBelt", hud)
            .Set("_leftHand", data.leftHandController).Set("_rightHand", data.rightHandController);
        var rootCollider = Child(root, "RootCollider");
        // The root collider goes on the Player layer, which is the layer BreakOffTests' zone
        // filters on.
        rootCollider.layer = LayerMask.NameToLayer("Player");
        data.rootCollider = rootCollider.AddComponent<RootCollider>().Set("_player", player).Set("_sphereCollider", rootCollider.AddComponent<SphereCollider>());
        data.Nickname = Child<TMPro.TextMeshPro>(root, "Nickname");
        // Reflection over PlayerData's public fields: every field typed GameEvent gets its own new
        // instance, so no event field is left null.
        foreach (var f in typeof(PlayerData).GetFields())
            if (f.FieldType == typeof(GameEvent)) f.SetValue(data, ScriptableObject.CreateInstance<GameEvent>());
        return player;
    }

    // A socket interactor whose select events reach the PlayerSocket, as the prefab wires them.
    static XRSocketInteractor Interactor(GameObject go, PlayerSocket socket = null)
    {
        var interactor = go.AddComponent<XRSocketInteractor>();
        if (socket != null)
        {
            interactor.selectEntered.AddListener(socket.OnSelectEntered);
            interactor.selectExited.AddListener(socket.OnSelectExited);
        }
        return interactor;
    }

    // A dedicated game server with the ClientServerInteractor (and its RpcCallbacks) and the skins provider.
    public static (NetworkManager net, UnityTransport transport, ClientServerInteractor csi) Server(GameObject playerPrefab, AllSkins skins = null)
    {
        // Filled inside the Build callbacks and read after them.
        NetworkManager net = null;
        ClientServerInteractor csi = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject("NetworkManager");
            net = go.AddComponent<NetworkManager>();
            go.AddComponent<UnityTransport>();
            // The player prefab must be assigned before StartServer so connecting clients spawn
            // from it.
            net.NetworkConfig.PlayerPrefab = playerPrefab;
            // When no skins are passed, the provider gets an empty AllSkins instance.
            new GameObject("Skins").AddComponent<ServerSkinsProvider>().Set("_allSkins", skins ?? ScriptableObject.CreateInstance<AllSkins>());
        });
        // Started between the two Build calls, so the ClientServerInteractor's NetworkObject is
        // created on a running server and can be spawned right after.
        net.StartServer();
        EngineHost.Build(() =>
        {
            var go = new GameObject("ClientServerInteractor");
            go.AddComponent<NetworkObject>();
            csi = go.AddComponent<ClientServerInteractor>().Set("_rpcCallbacks", go.AddComponent<RpcCallbacks>());
        });
        csi.NetworkObject.Spawn();
        return (net, net.GetComponent<UnityTransport>(), csi);
    }

    // A remote client connects; the server spawns its player object from the prefab.
    public static Player Join(UnityTransport transport)
    {
        // The returned id is the key into ConnectedClients. The single Step lets the server
        // process the connection and spawn the player object before the lookup.
        var id = transport.ConnectRemoteClient();
        EngineHost.Step();
        return NetworkManager.Singleton.ConnectedClients[id].PlayerObject.GetComponent<Player>();
    }
}
