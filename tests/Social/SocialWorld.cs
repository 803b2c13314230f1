using System.Collections.Generic;
using MasterServerToolkit.MasterServer;
using MasterServerToolkit.Networking;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.UI;
using Xsolla.Core;

// A dedicated game server as the scene holds it for the social jobs: NetworkManager + transport + Game with its
// SocialRating, and players spawned from a player prefab (Player, PlayerData, NetworkPlayer) for connecting clients.
public class SocialWorld
{
    public GameObject PlayerPrefab;
    public NetworkManager Net;
    public UnityTransport Transport;

    public SocialWorld(bool host = false, int freeDislikes = 1)
    {
        var ratingInfo = NewRatingInfo(freeDislikes);
        PlayerPrefab = BuildPlayerPrefab(ratingInfo);
        EngineHost.Build(() =>
        {
            var go = new GameObject("GameServer");
            Net = go.AddComponent<NetworkManager>();
            Transport = go.AddComponent<UnityTransport>();
            go.AddComponent<Game>().Set("_gameScenes", ScriptableObject.CreateInstance<GameScenes>());
            go.AddComponent<SocialRating>().Set("_sri", ratingInfo).Set("_taskTimeLimit", 3f);
        });
        if (host) Net.StartHost(); else Net.StartServer();
    }

    public static SocialRatingInfo NewRatingInfo(int freeDislikes = 1) => ScriptableObject.CreateInstance<SocialRatingInfo>()
        .Set("_freeDislikesPerDay", freeDislikes).Set("_minRating", -10).Set("_maxRating", 10).Set("_defaultRating", 5)
        .Set("_ranks", new List<SocialRatingInfo.SocialRank> { new SocialRatingInfo.SocialRank { RatingTo = 0 }, new SocialRatingInfo.SocialRank { RatingTo = 10 } });

    public static GameEvent Event(string name)
    {
        var e = ScriptableObject.CreateInstance<GameEvent>();
        e.name = name;
        return e;
    }

    // A client connects and its player object is spawned; the owner then writes its ids and nickname.
    public Player Join(XsollaAccount account, ulong? clientId = null)
    {
        var id = clientId ?? Transport.ConnectRemoteClient();
        var player = UnityEngine.Object.Instantiate(PlayerPrefab).GetComponent<Player>();
        player.GetComponent<NetworkObject>().SpawnAsPlayerObject(id, true);
        EngineHost.Step();
        return Identify(player, account);
    }

    public static Player Identify(Player player, XsollaAccount account)
    {
        if (account == null) return player;
        player.Network.NetworkXsollaID.Value = account.Id;
        player.Network.NetworkNickname.Value = account.Nickname;
        return player;
    }

    // A hold-to-press button of the player card: a sphere trigger, a fill indicator and its visuals.
    public static T Button<T>(string name, float holdTime = 0.5f) where T : InteractionButton
    {
        T button = null;
        EngineHost.Build(() =>
        {
            var go = new GameObject(name);
            var trigger = go.AddComponent<SphereCollider>();
            trigger.isTrigger = true;
            trigger.radius = 0.1f;
            var visuals = new GameObject("Visuals");
            visuals.transform.SetParent(go.transform);
            button = go.AddComponent<T>().Set("_trigger", trigger).Set("_timeToInteract", holdTime)
                .Set("_interactionMask", (LayerMask)LayerMask.GetMask("Hands")).Set("_visuals", visuals)
                .Set("_interactionIndicator", visuals.AddComponent<Image>());
        });
        return button;
    }

    // The player's hand enters the button's trigger and stays there for the given time.
    public static void Hold(InteractionButton button, float seconds = 1f)
    {
        var hand = new GameObject("Hand") { layer = LayerMask.NameToLayer("Hands") };
        hand.transform.position = button.transform.position;
        var collider = hand.AddComponent<SphereCollider>();
        button.gameObject.SendMessage("OnTriggerEnter", collider);
        EngineHost.Run(seconds);
        button.gameObject.SendMessage("OnTriggerExit", collider);
        UnityEngine.Object.Destroy(hand);
    }

    public static GameObject BuildPlayerPrefab(SocialRatingInfo ratingInfo)
    {
        var root = EngineHost.CreatePrefab("Player");
        root.AddComponent<NetworkObject>();
        var player = root.AddComponent<Player>();
        var data = root.AddComponent<PlayerData>();
        var network = root.AddComponent<NetworkPlayer>();
        player.Data = data;
        network.Data = data;
        data.Set("_player", player).Set("_networkPlayer", network);
        GameObject Child(string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(root.transform);
            return go;
        }
        var cam = Child("Camera");
        data.camera = cam.AddComponent<Camera>();
        cam.AddComponent<UnityEngine.SpatialTracking.TrackedPoseDriver>();
        cam.AddComponent<AudioListener>();
        data.leftHandController = Child("LeftHand");
        data.leftHandController.AddComponent<UnityEngine.XR.Interaction.Toolkit.ActionBasedController>();
        data.rightHandController = Child("RightHand");
        data.rightHandController.AddComponent<UnityEngine.XR.Interaction.Toolkit.ActionBasedController>();
        data.leftHandInteractor = data.leftHandController.AddComponent<UnityEngine.XR.Interaction.Toolkit.XRDirectInteractor>();
        data.rightHandInteractor = data.rightHandController.AddComponent<UnityEngine.XR.Interaction.Toolkit.XRDirectInteractor>();
        var arms = Child("Arms");
        data.leftArmPosConstraint = arms.AddComponent<UnityEngine.Animations.PositionConstraint>();
        data.leftArmRotConstraint = arms.AddComponent<UnityEngine.Animations.RotationConstraint>();
        data.rightArmPosConstraint = arms.AddComponent<UnityEngine.Animations.PositionConstraint>();
        data.rightArmRotConstraint = arms.AddComponent<UnityEngine.Animations.RotationConstraint>();
        data.headConstraint = arms.AddComponent<HeadConstraint>();
        data.HUD = Child("HUD");
        data.PodHolster = Child("PodHolster");
        data.MarkerSocket = Child("MarkerSocket").AddComponent<MarkerSocket>();
        var blink = Child("Blink");
        data.blink = blink.AddComponent<Blink>().Set("_topPlane", blink.AddComponent<RawImage>()).Set("_bottomPlane", blink.AddComponent<RawImage>());
        data.Rb = root.AddComponent<Rigidbody>();
        data.BuildInfo = ScriptableObject.CreateInstance<PopupBuildInfo>();
        data.Nickname = Child("Nickname").AddComponent<TMPro.TextMeshPro>();
        data.XsollaIdView = Child("XsollaId").AddComponent<TMPro.TextMeshPro>();
        data.SocialRatingView = Child("SocialRank").AddComponent<SpriteRenderer>();
        data.SocialRatingInfo = ratingInfo;
        data.TeamKillsThreshold = 3;
        data._moderatorKickMsg = "Kicked by a moderator";
        data._cheatingKickMsg = "Kicked for cheating";
        data._teamKillsKickMsg = "Kicked for team kills";
        data._longModeLoadingKickMsg = "Kicked: loading took too long";
        return root;
    }
}

// The room as the game server runs it (RoomFixture's room, public, with the social player prefab and SocialRating);
// players join through the interactor, as their clients ask it to.
public class SocialRoom : RoomFixture
{
    public SocialRoom(SocialRatingInfo ratingInfo) : base(isPublic: true, roomName: "Social", playerTemplate: SocialWorld.BuildPlayerPrefab(ratingInfo))
    {
        EngineHost.Build(() => Server.gameObject.AddComponent<SocialRating>().Set("_sri", ratingInfo).Set("_taskTimeLimit", 3f));
        EngineHost.RunUntil(() => Game.GameMode.TeamA != null, 8);
    }

    public Player Join(XsollaAccount account)
    {
        var id = Join();
        EngineHost.Step();
        return SocialWorld.Identify(NetworkManager.Singleton.ConnectedClients[id].PlayerObject.GetComponent<Player>(), account);
    }

    // The master forwards a player's join request "mstId;xsollaId;partyId;partySize" to the room; returns its answer.
    public ResponseStatus AskToJoin(int mstId, string xsollaId)
    {
        ResponseStatus? status = null;
        Rooms.GetRoom(Room.RoomId).Peer.SendMessage(MessageHelper.Create(MstOpCodes.JoinRoomRequest, $"{mstId};{xsollaId};0;1"), (s, _) => status = s);
        EngineHost.RunUntil(() => status.HasValue, 2);
        return status ?? ResponseStatus.Timeout;
    }
}

// The client's persistent objects as the boot scene holds them: Auth (with Violations.Init on AuthInitialized),
// Violations, Friends, PlayerNotifier, ModeExit, the master interactor; and a notification viewer on a player.
public class SocialClient
{
    public const string StartScene = "Start";
    public const ushort TextNotice = 117;
    public Auth Auth;
    public Violations Violations;

    public SocialClient(int banDays = 3)
    {
        EngineHost.RegisterScene(StartScene, () => { });
        var authInitialized = SocialWorld.Event("AuthInitialized");
        EngineHost.Build(() =>
        {
            var go = new GameObject("Client");
            UnityEngine.Object.DontDestroyOnLoad(go);
            var connector = go.AddComponent<ClientToMasterConnector>().Set("connectOnStart", false);
            var validator = go.AddComponent<GameVersionValidator>();
            var mstUserId = go.AddComponent<MstUserID>().Set("_masterConnector", connector).Set("_mstUserIdChanged", SocialWorld.Event("MstUserIdChanged"));
            go.AddComponent<ClientMasterInteractor>().Set("_masterConnector", connector).Set("_versionValidator", validator).Set("_mstUserId", mstUserId)
                .Set("_masterConnectionClosed", SocialWorld.Event("MasterConnectionClosed"));
            Auth = go.AddComponent<Auth>().Set("_loginHappened", SocialWorld.Event("LoginHappened")).Set("_authInitialized", authInitialized)
                .Set("_logoutHappened", SocialWorld.Event("LogoutHappened")).Set("_attributesRefreshed", SocialWorld.Event("AttributesRefreshed"));
            Violations = go.AddComponent<Violations>().Set("_voiceBanDurationDays", banDays);
            go.AddComponent<Friends>();
            go.AddComponent<PlayerNotifier>();
            go.AddComponent<ModeExit>().Set("_quitEvent", SocialWorld.Event("ShouldQuit")).Set("_startScene", StartScene);
            var receiver = go.AddComponent<EventsReceiver>().Set("_eventsToListen", new List<GameEvent> { authInitialized });
            var call = new UnityEngine.Events.UnityEvent();
            call.AddListener(Violations.Init);
            receiver.UnityEvents.Add(new EventsReceiver.UnityGameEvent { Name = authInitialized.name, Event = call });
        });
    }

    // The login section signs the user in and hands on to Auth.LogIn.
    public XsollaAccount SignIn(string username)
    {
        Xsolla.Auth.XsollaAuth.SignIn(username, "pw", null, null);
        Auth.LogIn();
        EngineHost.RunUntil(() => Auth.Initialized, 2);
        return XsollaBackend.FindByUsername(username);
    }

    public void SignOut()
    {
        Auth.LogOut();
        EngineHost.Step();
    }

    // A popup prefab: NotificationView with its follow, timeout indicator and text.
    public static NotificationView ViewPrefab(string name, float timeout)
    {
        var go = EngineHost.CreatePrefab(name);
        var text = new GameObject("Text").AddComponent<TMPro.TextMeshPro>();
        text.transform.SetParent(go.transform);
        var view = go.AddComponent<NotificationView>().Set("_follow", go.AddComponent<Smooth_Follow>()).Set("_timeout", timeout)
            .Set("_timeoutIndicator", go.AddComponent<Image>()).Set("_textView", text);
        view.Initialized = new UnityEngine.Events.UnityEvent();
        return view;
    }

    // The friend-request popup: the handler puts the sender's nick into its text; OK accepts, X (or the timeout) denies.
    public static NotificationView FriendRequestPrefab(float timeout = 2f)
    {
        var view = ViewPrefab("FriendRequestPopup", timeout).Set("_useTextFromMsg", false);
        var text = view.Get<TMPro.TMP_Text>("_textView");
        text.text = "# wants to be your friend";
        var handler = view.gameObject.AddComponent<FriendRequestHandler>().Set("_view", view).Set("_text", text).Set("_symbol", "#");
        view.Initialized.AddPersistentListener(handler, nameof(FriendRequestHandler.OnViewInitialized));
        foreach (var (name, method) in new[] { ("OK", nameof(NotificationView.OKBtnPressed)), ("X", nameof(NotificationView.XBtnPressed)) })
        {
            var button = new GameObject(name).AddComponent<Button>();
            button.transform.SetParent(view.transform);
            button.onClick.AddPersistentListener(view, method);
        }
        return view;
    }

    public static void Click(NotificationView popup, string button)
    {
        foreach (var b in popup.GetComponentsInChildren<Button>())
            if (b.name == button) b.onClick.Invoke();
    }

    // The lobby's local player (offline): the viewer reads its transition state only, so its rig is not built.
    public static Player LobbyPlayer()
    {
        var go = new GameObject("LobbyPlayer");
        go.SetActive(false);
        return go.AddComponent<Player>();
    }

    // The player's viewer: text notices and friend requests each have their popup.
    public NotificationViewer Viewer(Player player, NotificationView friendRequestView = null, float timeout = 2f)
    {
        NotificationViewer viewer = null;
        var types = new List<NotificationViewer.NotificationType>
        {
            new NotificationViewer.NotificationType { Code = (OperationCodes)TextNotice, View = ViewPrefab("TextPopup", timeout) }
        };
        if (friendRequestView != null)
            types.Add(new NotificationViewer.NotificationType { Code = OperationCodes.FriendRequest, View = friendRequestView });
        EngineHost.Build(() =>
        {
            var go = new GameObject("Notifications");
            var show = new GameObject("ShowPoint");
            var hide = new GameObject("HidePoint");
            show.transform.SetParent(go.transform);
            hide.transform.SetParent(go.transform);
            viewer = go.AddComponent<NotificationViewer>().Set("_player", player).Set("_followPoint", show.transform)
                .Set("_hidePoint", hide.transform).Set("_notificationTypes", types);
        });
        EngineHost.Step();
        return viewer;
    }

    public static NotificationView Shown(NotificationViewer viewer) => viewer.GetComponentInChildren<NotificationView>();

    public static string ShownText(NotificationViewer viewer) => Shown(viewer)?.Get<TMPro.TMP_Text>("_textView").text;
}
