/*
 * Central reference hub for one player. It holds inspector-assigned links to input, the animation
 * rig, hands, inventory, UI, game events, particles, network data and more, grouped into foldouts
 * by the header constants. Other components read what they need from it; in this document,
 * PlayerAudio reads Rb, playerModel and Player through it. Stamina is the only reference it finds
 * by itself, in Awake. GetMsgForKick is its only logic: it picks the kick text for a kick source.
 */
using MasterServerToolkit.Utils;
using NaughtyAttributes;
using RootMotion.FinalIK;
using TMPro;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.InputSystem;
using UnityEngine.ParticleSystemJobs;
using UnityEngine.SpatialTracking;
using UnityEngine.XR.Interaction.Toolkit;

/// <summary>
/// Unity adds a Player component when this one is added, so _player has one on the same object to
/// point at.
/// </summary>
[RequireComponent(typeof(Player))]
public class PlayerData : MonoBehaviour
{
    // Headers
    private const string inputActionsHeader = "Input Actions";
    private const string animationParamsHeader = "Animation Parameters";
    private const string handControllersHeader = "Hand Controllers";
    private const string inventoryHeader = "Inventory";
    private const string gameEvents = "Game Events";
    private const string particlesHeader = "Particles";
    private const string uiHeader = "UI";
    private const string notificationsHeader = "Notifications";
    private const string networkHeader = "Network";
    private const string otherHeader = "Other";

    /// <summary>
    /// Assigned in the inspector and exposed read-only through the properties below.
    /// </summary>
    [SerializeField] private Player _player;
    [SerializeField] private PlayerMover _mover;
    [SerializeField] private NetworkPlayer _networkPlayer;
    /// <summary>
    /// Not serialized; it is filled from the same GameObject in Awake. Stamina therefore reads null
    /// before Awake runs, or when no Stamina component is present.
    /// </summary>
    private Stamina _stamina;

    public Player Player => _player;
    public PlayerMover Mover => _mover;
    public NetworkPlayer NetworkPlayer => _networkPlayer;
    public Stamina Stamina => _stamina;

    /// <summary>
    /// Returns the same object as the public playerAnimator field, so both names always agree.
    /// </summary>
    public PlayerAnimator PlayerAnimator => playerAnimator;

    [Foldout(inputActionsHeader)] public InputActionAsset Actions;
    [Foldout(inputActionsHeader)] public TrackedPoseDriver camDriver;
    [Foldout(inputActionsHeader)] public ActionBasedController leftHandDriver;
    [Foldout(inputActionsHeader)] public ActionBasedController rightHandDriver;

    [Foldout(animationParamsHeader)] public Animator animator;
    [Foldout(animationParamsHeader)] public PlayerAnimator playerAnimator;
    [Foldout(animationParamsHeader)] public SkinnedMeshRenderer bodyRenderer;
    [Foldout(animationParamsHeader)] public SkinnedMeshRenderer maskRenderer;
    [Foldout(animationParamsHeader)] public SkinnedMeshRenderer glovesRenderer;
    [Foldout(animationParamsHeader)] public RootCollider rootCollider;
    [Foldout(animationParamsHeader)] public Collider cameraCollider;
    /// <summary>
    /// PlayerAudio casts its ground ray 0.2 units down from 0.05 above this object's position, so
    /// where its origin sits decides which surface is heard.
    /// </summary>
    [Foldout(animationParamsHeader)] public GameObject playerModel;
    [Foldout(animationParamsHeader)] public Camera camera;
    [Foldout(animationParamsHeader)] public GameObject playerModelDomain;
    [Foldout(animationParamsHeader)] public VRIK VRIK;
    /// <summary>
    /// Starts as an empty list rather than null.
    /// </summary>
    [Foldout(animationParamsHeader)] public System.Collections.Generic.List<SkinnedMeshRenderer> smrs = new();

    [Foldout(handControllersHeader)] public GameObject leftHandController;
    [Foldout(handControllersHeader)] public GameObject rightHandController;
    [Foldout(handControllersHeader)] public GameObject leftHandPhysics;
    [Foldout(handControllersHeader)] public GameObject rightHandPhysics;
    [Foldout(handControllersHeader)] public XRDirectInteractor leftHandInteractor;
    [Foldout(handControllersHeader)] public XRDirectInteractor rightHandInteractor;
    [Foldout(handControllersHeader)] public XRRayInteractor rayInteractor;
    [Foldout(handControllersHeader)] public GameObject constraints;
    [Foldout(handControllersHeader)] public PositionConstraint leftArmPosConstraint;
    [Foldout(handControllersHeader)] public RotationConstraint leftArmRotConstraint;
    [Foldout(handControllersHeader)] public PositionConstraint rightArmPosConstraint;
    [Foldout(handControllersHeader)] public RotationConstraint rightArmRotConstraint;
    [Foldout(handControllersHeader)] public HeadConstraint headConstraint;
    [Foldout(handControllersHeader)] public GameObject GoPro;
    [Foldout(handControllersHeader)] public GameObject GoProIndicator;
    [Foldout(handControllersHeader)] public Collider leftHandCollider;
    [Foldout(handControllersHeader)] public Collider rightHandCollider;

    [Foldout(inventoryHeader)] public PodBelt PodBelt;
    [Foldout(inventoryHeader)] public GameObject PodHolster;
    [Foldout(inventoryHeader)] public MarkerSocket MarkerSocket;

    [Foldout(uiHeader)] public GameObject HUD;
    [Foldout(uiHeader)] public GameObject ExternalUI;
    [Foldout(uiHeader)] public GameObject BlueTeamIcon;
    [Foldout(uiHeader)] public GameObject RedTeamIcon;
    [Foldout(uiHeader)] public GameObject ReadyIcon;

    [Foldout(uiHeader)] public TMP_Text Nickname;
    [Foldout(uiHeader)] public TMP_Text Tag;
    [Foldout(uiHeader)] public TMP_Text XsollaIdView;
    [Foldout(uiHeader)] public SpriteRenderer RankView;
    [Foldout(uiHeader)] public SpriteRenderer SocialRatingView;
    [Foldout(uiHeader)] public TMP_Text LevelView;

    /// <summary>
    /// Inspector values grouped with the UI references; this class does not read them.
    /// </summary>
    [Foldout(uiHeader)] public int ReportedThreshold;
    [Foldout(uiHeader)] public Color ReportedColor;

    [Foldout(uiHeader)] public GameObject MarkerSocketVisuals;
    [Foldout(uiHeader)] public GameObject PodBeltSocketVisuals;

    [Foldout(uiHeader)] public StatusBar StatusBar;
    [Foldout(uiHeader)] public Scoreboard Scoreboard;
    [Foldout(uiHeader)] public PlayersReadyNotifier PlayersReadyNotifier;

    [Foldout(uiHeader)] public UnityEngine.Camera ScoreboardCamera;

    [Foldout(uiHeader)] public GameRewardsView GameRewardsView;
    [Foldout(uiHeader)] public KillstreakView KillstreakView;

    /// <summary>
    /// Each GameEvent is an inspector-assigned reference. This class only stores them and raises
    /// none of them itself.
    /// </summary>
    [Foldout(gameEvents)] public GameEvent LocalPlayerAvailable;
    [Foldout(gameEvents)] public GameEvent LocalPlayerDied;
    [Foldout(gameEvents)] public GameEvent LocalPlayerRevived;
    [Foldout(gameEvents)] public GameEvent MoveToPointHappened;
    [Foldout(gameEvents)] public GameEvent PlayerConnected;
    [Foldout(gameEvents)] public GameEvent OtherPlayerConnected;
    [Foldout(gameEvents)] public GameEvent DamageTaken;
    [Foldout(gameEvents)] public GameEvent DamageDealt;
    [Foldout(gameEvents)] public GameEvent OtherPlayerKilled;
    [Foldout(gameEvents)] public GameEvent ClientSpawnFinished;
    [Foldout(gameEvents)] public GameEvent ServerPlayerKilled;
    [Foldout(gameEvents)] public GameEvent LocalPlayerDisconnected;
    [Foldout(gameEvents)] public GameEvent MidGameJoinInitFinished;
    [Foldout(gameEvents)] public GameEvent RoomAdminChanged;

    [Foldout(particlesHeader)] public ParticleSystem DeathParticles;
    [Foldout(particlesHeader)] public ParticleSystem HitSplash;
    [Foldout(particlesHeader)] public LastHitView LastHitView;

    /// <summary>
    /// Kick texts are edited as multi-line areas in the inspector and read only through
    /// GetMsgForKick.
    /// </summary>
    [Foldout(notificationsHeader), TextArea] public string _pingKickMsg;
    [Foldout(notificationsHeader), TextArea] public string _moderatorKickMsg;
    [Foldout(notificationsHeader), TextArea] public string _longModeLoadingKickMsg;
    [Foldout(notificationsHeader), TextArea] public string _cheatingKickMsg;
    [Foldout(notificationsHeader), TextArea] public string _teamKillsKickMsg;

    [Foldout(networkHeader)] public RatingInfo RatingInfo;
    [Foldout(networkHeader)] public LevelsInfo LevelsInfo;
    [Foldout(networkHeader)] public SocialRatingInfo SocialRatingInfo;
    [Foldout(networkHeader)] public Killstreak Killstreak;
    [Foldout(networkHeader)] public KillstreakInfo KillstreakInfo;
    [Foldout(networkHeader)] public int TeamKillsThreshold;
    [Foldout(networkHeader)] public PickupSpawnerHand PickupSpawner;
    [Foldout(networkHeader)] public float DeathDelay;
    [Foldout(networkHeader)] public bool InvisiblePrefab;
    [Foldout(networkHeader)] public Subscription ColorsSub;

    [Foldout(otherHeader)] public GameObject Trackers;
    [Foldout(otherHeader)] public GameObject TrackersContainer;
    /// <summary>
    /// PlayerAudio uses the speed of this rigidbody to set the local player's step rate.
    /// </summary>
    [Foldout(otherHeader)] public Rigidbody Rb;
    [Foldout(otherHeader)] public Collider SpectatorCollider;
    [Foldout(otherHeader)] public Paintball_Marker markerTemplate;
    [Foldout(otherHeader)] public Collider MarkerHitbox;
    [Foldout(otherHeader)] public Collider LoaderHitbox;
    [Foldout(otherHeader)] public ClearenceCheck ClearenceCheck;
    [Foldout(otherHeader)] public PhysicMaterial PhysicMaterialPlayer;
    [Foldout(otherHeader)] public Paintball_Pod podTemplate;
    [Foldout(otherHeader)] public Blink blink;
    /// <summary>
    /// Spawns hit markers at the positions passed to ShowHitAt.
    /// </summary>
    [Foldout(otherHeader)] public PlayerHitViewContainer hitView;

    [Foldout(otherHeader)] public DebugView debugView;
    [Foldout(otherHeader)] public bool debugViewEnabled;

    [Foldout(otherHeader)] public GameObject visuals;
    /// <summary>
    /// Posed through PlayerDoll.Init from positions and a collider string.
    /// </summary>
    [Foldout(otherHeader)] public PlayerDoll Doll;
    [Foldout(otherHeader)] public PingValidator PingValidator;

    [Foldout(otherHeader)] public System.Collections.Generic.List<GameObject> fpvObjects;
    [Foldout(otherHeader)] public System.Collections.Generic.List<GameObject> tpvObjects;
    [Foldout(otherHeader)] public StatusBarInteractor statusBarInteractor;
    [Foldout(otherHeader)] public PopupBuildInfo BuildInfo;
    [Foldout(otherHeader)] public VoiceChatPlayer VoiceChatPlayer;
    [Foldout(otherHeader)] public TimeScaleInteractable TimeScaleInteractable;
    [Foldout(otherHeader)] public System.Collections.Generic.List<Collider> Colliders;

    /// <summary>
    /// Unity calls Awake before Start, so Stamina is set before the Start methods of objects loaded
    /// together with this one can read it.
    /// </summary>
    private void Awake()
    {
        _stamina = GetComponent<Stamina>();
    }

    /// <summary>
    /// Maps each of the five listed kick sources to its message; any other value gives an empty
    /// string rather than null.
    /// </summary>
    public string GetMsgForKick(KickSource kickSource)
    {
        string msg = kickSource switch
        {
            KickSource.Ping => _pingKickMsg,
            KickSource.Moderator => _moderatorKickMsg,
            KickSource.LoadingTimeout => _longModeLoadingKickMsg,
            KickSource.Cheating => _cheatingKickMsg,
            KickSource.TeamKills => _teamKillsKickMsg,
            _ => string.Empty
        };
        return msg;
    }
}
