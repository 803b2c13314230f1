/*
 * Acts as the networked side of a player, keeping identity, cosmetics, stats, team and life state
 * in step through NetworkVariables, and carrying gameplay actions between the owning client and
 * the server through paired server and client RPCs. On spawn it decides which objects and
 * components to keep. That depends on whether this instance is the owner's, a copy on another
 * client, or the server's copy. The owner then writes its profile values into owner-writable
 * variables, while the server watches some of them and kicks the player if they change after first
 * being set. Most server-side methods change server-writable state and then send a client RPC
 * aimed at the owner only, through the cached _rpcOwnerClientId array. Preparation runs from the
 * server to the owner's client (blink, revive, freeze, move), back to the server (revive for
 * others, spawn marker and pods), then to the client (unfreeze) and to the server again
 * (PreparationFinished).
 */
using DG.Tweening;
using NaughtyAttributes;
using RootMotion.FinalIK;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.XR.Interaction.Toolkit;
using UnityEngine.SpatialTracking;
using UnityEngine.Events;
using Unity.Collections;
using MasterServerToolkit;
using Xsolla.Demo;
using Xsolla.UserAccount;
using Unity.Services.Authentication;

public partial class NetworkPlayer : NetworkBehaviour
{
    /// <summary>
    /// Scene references this component drives: the Player, text and icon views, marker and pod
    /// templates, sockets, and the objects whose Raise signals player lifecycle moments.
    /// </summary>
    public PlayerData Data;
    /// <summary>
    /// Set on the owner by UpdateNetworkModeLevelLoaded and mirrored to the server by RPC; other
    /// clients' copies are not updated.
    /// </summary>
    [HideInInspector]
    public bool NetworkModeLevelLoaded;
    /// <summary>
    /// Kept in step between owner and server the same way as NetworkModeLevelLoaded, through
    /// UpdateRestartLevelLoaded.
    /// </summary>
    [HideInInspector]
    public bool RestartLevelLoaded;
    /// <summary>
    /// Server-side flag: StartPreparation clears it, and FinishPreparationServerRpc sets it once
    /// the owner's client reports that its preparation has ended.
    /// </summary>
    [HideInInspector]
    public bool PreparationFinished;

    /// <summary>
    /// Kept on the owner and on the server copy; destroyed only on copies of this player that live
    /// on other clients (RemoveExcessObjects with isClient).
    /// </summary>
    public List<GameObject> _localAndServerObjects = new List<GameObject>();
    /// <summary>
    /// Survive only on the owner's instance; destroyed both on the server copy and on other
    /// clients' copies.
    /// </summary>
    public List<GameObject> _localOnlyObjects = new List<GameObject>();
    /// <summary>
    /// Component counterpart of _localAndServerObjects, removed under the same rule.
    /// </summary>
    public List<Component> _localAndServerComponents = new List<Component>();
    /// <summary>
    /// Component counterpart of _localOnlyObjects, removed under the same rule.
    /// </summary>
    public List<Component> _localOnlyComponents = new List<Component>();
    /// <summary>
    /// Deactivated, not destroyed, on the owner's own instance, so they stay visible only on the
    /// copies seen by other clients.
    /// </summary>
    public List<GameObject> _otherClientsOnlyObjects = new List<GameObject>();

    /// <summary>
    /// Written by the owner through UpdateActivePodsNumber; the server's SpawnPods reads it to
    /// refuse spawning above 2 and to tell Player.SpawnPods how many are already out.
    /// </summary>
    public readonly NetworkVariable<int> NetworkPodsActive = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    /// <summary>
    /// Server-side hit counter: ApplyHit raises it by one per hit when health is finite, and Revive
    /// and ReviveNonLocal reset it to 0.
    /// </summary>
    public readonly NetworkVariable<int> NetworkHitCount = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// True while the player is down; Alive and Dead are derived from it. Kill and SpawnKill set
    /// it, and revives clear it.
    /// </summary>
    public readonly NetworkVariable<bool> NetworkHit = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Set by Kill and SpawnKill, and cleared only by a revive with fullRevive. After a partial
    /// revive it stays true, so ApplyHit and Kill go on ignoring this player.
    /// </summary>
    public readonly NetworkVariable<bool> NetworkKilledInRound = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public readonly NetworkVariable<bool> NetworkReadyToPlay = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    public readonly NetworkVariable<TeamName> NetworkTeam = new NetworkVariable<TeamName>(TeamName.None, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// Owner-written profile values. On the server, OnNetworkNicknameChanged,
    /// OnNetworkXsollaIDChanged and OnNetworkUGSIDChanged kick the player if these change after
    /// holding a non-empty value.
    /// </summary>
    public readonly NetworkVariable<FixedString32Bytes> NetworkNickname = new NetworkVariable<FixedString32Bytes>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    /// <summary>
    /// Stored as RGB in a Vector3. An all-zero vector is treated as unset by
    /// OnNetworkNicknameColorChanged.
    /// </summary>
    public readonly NetworkVariable<Vector3> NetworkNicknameColor = new NetworkVariable<Vector3>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public readonly NetworkVariable<FixedString32Bytes> NetworkTag = new NetworkVariable<FixedString32Bytes>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public readonly NetworkVariable<Vector3> NetworkTagColor = new NetworkVariable<Vector3>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public readonly NetworkVariable<FixedString64Bytes> NetworkXsollaID = new NetworkVariable<FixedString64Bytes>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public readonly NetworkVariable<bool> NetworkAnonymous = new NetworkVariable<bool>(false, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    /// <summary>
    /// Copied from Data.StatusBar.KDO by OnKDOChanged on the owner. Its x component feeds the
    /// Top_Kills leaderboard in SaveStats.
    /// </summary>
    public readonly NetworkVariable<Vector3Int> NetworkKDO = new NetworkVariable<Vector3Int>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    /// <summary>
    /// Recomputed by UpdateScore whenever the status bar values or the killstreak score change.
    /// </summary>
    public readonly NetworkVariable<int> NetworkScore = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public readonly NetworkVariable<FixedString32Bytes> NetworkMarkerSkin = new NetworkVariable<FixedString32Bytes>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public readonly NetworkVariable<FixedString32Bytes> NetworkPodSkin = new NetworkVariable<FixedString32Bytes>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public readonly NetworkVariable<int> NetworkMstUserID = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    /// <summary>
    /// The server accepts only the first change away from 0; any later change kicks the player (see
    /// OnNetworkHeightChanged).
    /// </summary>
    public readonly NetworkVariable<float> NetworkHeight = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public readonly NetworkVariable<float> NetworkRating = new NetworkVariable<float>(0f, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public readonly NetworkVariable<int> NetworkLevel = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public readonly NetworkVariable<int> NetworkSocialRating = new NetworkVariable<int>(0, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);
    public readonly NetworkVariable<FixedString32Bytes> NetworkUGSID = new NetworkVariable<FixedString32Bytes>(default, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);


    //Local variables
    string _logStart;
    Game _game;
    HitProcessor _hitProcessor;
    /// <summary>
    /// Server time of the latest Kill or SpawnKill, set only on the server.
    /// </summary>
    NetworkTime _lastDeathTime;
    /// <summary>
    /// Set by BecomeImmortal and cleared by BecomeMortal or by the 20-second timer BecomeImmortal
    /// starts.
    /// </summary>
    bool _immortal;
    ClientServerInteractor _csInteractor;

    /// <summary>
    /// Single-element array of OwnerClientId, used as TargetClientIds so that targeted client RPCs
    /// reach only this player's owner. It stays null until the end of OnNetworkSpawn, and a
    /// server-owned instance on the server never builds it.
    /// </summary>
    ulong[] _rpcOwnerClientId;
    /// <summary>
    /// Local flag set on the owner by CheckModeratorState. Server-side moderator actions do not
    /// read it; they check through IfModDo instead.
    /// </summary>
    bool _moderator;
    /// <summary>
    /// The owner reads it from Violations, the server stores it from SetViolationsInfoServerRpc,
    /// and every client receives it from SetViolationsInfoClientRpc.
    /// </summary>
    bool _hasVoiceBan;
    StatsSaver _statsSaver;

    Vector3 _targetStartPos;

    /// <summary>
    /// Raised by Kick and lowered by a timer 5 seconds later.
    /// </summary>
    bool _kicking;
    bool _readyAfterMidGameJoin;
    PlayerGameModeInfo _playerModeInfo;

    /// <summary>
    /// Counted on the server by AddTeamKill and never reset in this class.
    /// </summary>
    int _teamKills;
    bool _modeStarted;

    /// <summary>
    /// On the owner, mirrors ClientServerInteractor.NetworkAdminId in non-public games through
    /// OnRoomAdminChanged.
    /// </summary>
    ulong _roomAdminId;
    /// <summary>
    /// Each of these three flags turns true once its variable holds a non-empty value. After that,
    /// on the server, any further change to that variable kicks the player.
    /// </summary>
    bool xsollaIdSetupFinished;
    bool ugsIdSetupFinished;
    bool nickSetupFinished;

    Player Player => Data.Player;
    public bool InTeam => NetworkTeam.Value != 0;
    public TeamName TeamName => NetworkTeam.Value;
    public bool Alive => NetworkHit.Value == false;
    public bool Dead => !Alive;
    public bool KilledInRound => NetworkKilledInRound.Value == true;
    public bool AliveInRound => !KilledInRound;
    public NetworkTime LastDeathTime => _lastDeathTime;
    public bool Immortal => _immortal;
    public bool Moderator => _moderator;
    public bool HasVoiceBan => _hasVoiceBan;
    public string XsollaID => NetworkXsollaID.Value.ToString();
    public bool IsLocalOrOffline => Utils.IsOffline || IsLocalPlayer;
    /// <summary>
    /// Requires both a non-empty Xsolla id and a non-anonymous account; IfModDo refuses to run
    /// moderator actions without it.
    /// </summary>
    public bool LoggedIn => !NetworkXsollaID.Value.IsEmpty && !NetworkAnonymous.Value;
    public ulong[] RpcOwnerClientId => _rpcOwnerClientId;
    public Vector3 TargetStartPos => _targetStartPos;
    public float HitPing => Data.PingValidator.HitPing;
    public bool ReadyAfterMidGameJoin => _readyAfterMidGameJoin;
    public PlayerGameModeInfo PlayerModeInfo => _playerModeInfo;
    public bool ModeStarted => _modeStarted;
    /// <summary>
    /// True only when the room admin id equals this owner and the game is not public.
    /// </summary>
    public bool RoomAdmin => _roomAdminId == OwnerClientId && ClientMasterInteractor.Instance.GameIsPublic == false;
    public ClientServerInteractor CSI => _csInteractor;

    /// <summary>
    /// Raised on the server by Revive and ReviveNonLocal.
    /// </summary>
    public event UnityAction<NetworkPlayer> Revived;
    /// <summary>
    /// Raised on the server by Kill, not by SpawnKill.
    /// </summary>
    public event UnityAction<NetworkPlayer> Killed;
    /// <summary>
    /// Raised on the server by OtherPlayerKilled, and raised again on the owner's client by
    /// OtherPlayerKilledClientRpc.
    /// </summary>
    public event UnityAction<NetworkPlayer> KilledSomebody;
    public event UnityAction<NetworkPlayer, TPType> ReviveAndTPHappened;
    /// <summary>
    /// Raised on the server by Kick, after the kick RPC has been sent.
    /// </summary>
    public event UnityAction<NetworkPlayer> PlayerKicked;

    #region Initialization

    /// <summary>
    /// Subscribes to Player events, with matching unsubscribes in OnNetworkDespawn. Each handler
    /// returns early unless this instance is the local player.
    /// </summary>
    private void Awake()
    {
        Data.Player.ModelScaleChanged += OnModelScaleChanged;
        Data.Player.NicknameLoaded += OnNicknameLoaded;
        Data.Player.HeightLoaded += UpdateHeight;

        // OnNetworkSpawn builds the prefix again so that it carries the owner id known at that
        // point.
        InitLogStart();

        //Client side hides black screen
        if (Utils.IsOffline)
        {
            // Offline, the blink opens after one second here, since the client-side branch in
            // OnNetworkSpawn does that job in networked play.
            Data.blink.WaitAndOpen(1f, false);
        }
    }

    private void Start()
    {
        // Registration runs on every instance; OnDestroy undoes it.
        PlayersRegistry.Register(Player);

        // SpawnFinished is deferred through Utils.W1 rather than called inline in Start.
        Utils.W1(() => { SpawnFinished(); });
    }

    /// <summary>
    /// Runs once per side when the object spawns. It sets up visibility, prunes objects for the
    /// role of this instance, and has the owner publish its profile and request init. It also hooks
    /// the change handlers each side needs, and last builds _rpcOwnerClientId for targeted RPCs.
    /// </summary>
    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        InitLogStart();

        // A server-owned player object on the server is switched off and skips all further setup,
        // including the subscriptions and _rpcOwnerClientId.
        if (Utils.IsServer && IsOwnedByServer)
        {
            gameObject.SetActive(false);
            return;
        }

        if (Utils.IsClient)
        {
            // Shows the player on clients and passes whether this is the owner's own copy.
            Player.UpdatePlayerVisibility(true, IsOwner, true);

            if (!IsOwner)
            {
                Data.Nickname.gameObject.SetActive(true);
            }

            // A player that is already dead when spawning, for example after joining mid-round,
            // starts with its visuals hidden.
            if (Data.InvisiblePrefab || Dead)
                Player.HideVisuals();
        }

        // The owner enables its camera, hides the objects meant for other clients, subscribes to
        // local stat events, and writes every owner-side network variable. It writes all of these
        // before asking the server to initialise it.
        if (IsOwner)
        {
            Data.camera.enabled = true;

            //Remove not needed items for local player
            RemoveExcessObjects(isLocal: true);

            SubscribeForEvents();

            //Setting up skins
            SetEquipmentSkins();

            CheckModeratorState();
            UpdateViolationsInfo();
            UpdateMstUserID();
            UpdateXsollaID();
            UpdateUGSID();
            InitStatsSaver();
            UpdateRatingInfo();

            //Most important thing is to initialize clientServerInteractor
            if (ObjectsRegistry.TryGetObjectOfType(typeof(ClientServerInteractor), out MonoBehaviour csInteractor))
            {
                Logger.Log(_logStart + " [OnNetworkSpawn] ClientServerInteractor found!");
                _csInteractor = (ClientServerInteractor)csInteractor;

                _csInteractor.RequestPlayerInitServerRpc(OwnerClientId);

                // Room admin tracking exists only in non-public games. Calling the handler once
                // with the current value fills _roomAdminId, because OnValueChanged fires only on
                // later changes.
                if (ClientMasterInteractor.Instance.GameIsPublic == false)
                {
                    _csInteractor.NetworkAdminId.OnValueChanged += OnRoomAdminChanged;
                    OnRoomAdminChanged(0, _csInteractor.NetworkAdminId.Value);
                }
            }
            else
            {
                // Without an interactor there is no server-driven flow to open the blink, so it
                // opens here after one second.
                Data.blink.WaitAndOpen(1f, false);
            }

            Data.PlayerConnected.Raise(true);
        }
        else
        {
            //Turn off non-local player camera
            Data.camera.enabled = false;
            // On copies that are not owned, tracking and input are switched off so that only
            // network data moves this rig.
            Data.camera.gameObject.GetComponent<TrackedPoseDriver>().enabled = false;

            //Turn off hud on remote players
            if (Data.HUD != null)
                Data.HUD.SetActive(false);

            Data.leftHandController.GetComponent<ActionBasedController>().enableInputTracking = false;
            Data.rightHandController.GetComponent<ActionBasedController>().enableInputTracking = false;

            Player.UpdateConstraints(false);
        }

        //Remove unnecessary components
        if (!IsLocalPlayer)
        {
            //Remove unnecessary components for remote players
            Data.camera.gameObject.GetComponent<AudioListener>().enabled = false;
            Data.PodHolster.SetActive(false);
            Data.MarkerSocket.gameObject.SetActive(false);

            //Destroy not needed objects except server
            if (Utils.IsNotServer)
            {
                // Other clients keep neither the owner-only parts nor the local-and-server parts,
                // and they also lose the OVRManager at once.
                RemoveExcessObjects(isClient: true);
                DestroyImmediate(GetComponent<OVRManager>());

                Data.OtherPlayerConnected.Raise(true);
            }
            else
            {
                // The server copy drops only the owner-only parts and keeps the local-and-server
                // ones.
                RemoveExcessObjects(isServer: true);
            }
        }

        #region Subscriptions
        // The nickname, tag, color and id handlers are hooked on every side. The server also
        // watches height and skins, and clients watch team, readiness and ratings.
        NetworkNickname.OnValueChanged += OnNetworkNicknameChanged;
        NetworkTag.OnValueChanged += OnNetworkTagChanged;
        NetworkNicknameColor.OnValueChanged += OnNetworkNicknameColorChanged;
        NetworkTagColor.OnValueChanged += OnNetworkTagColorChanged;
        NetworkXsollaID.OnValueChanged += OnNetworkXsollaIDChanged;
        NetworkUGSID.OnValueChanged += OnNetworkUGSIDChanged;
        if (Utils.IsServer)
        {
            // The server caches Game and HitProcessor here, because the hit, kill and mode methods
            // below read them without looking them up again.
            if (ObjectsRegistry.TryGetObjectOfType(typeof(Game), out MonoBehaviour game))
            {
                _game = (Game)game;
            }
            _hitProcessor = NetworkManager.Singleton.gameObject.GetComponent<HitProcessor>();

            // Height is watched only on the server, as a check against values being changed later.
            NetworkHeight.OnValueChanged += OnNetworkHeightChanged;

            // A skin change on the server spawns the matching marker or pods (see
            // OnNetworkMarkerSkinChanged and OnNetworkPodSkinChanged).
            NetworkMarkerSkin.OnValueChanged += OnNetworkMarkerSkinChanged;
            NetworkPodSkin.OnValueChanged += OnNetworkPodSkinChanged;
        }
        else
        {
            NetworkTeam.OnValueChanged += OnNetworkTeamChanged;
            NetworkReadyToPlay.OnValueChanged += OnNetworkReadyToPlayChanged;
            NetworkRating.OnValueChanged += OnNetworkRatingChanged;
            NetworkLevel.OnValueChanged += OnNetworkLevelChanged;
            NetworkSocialRating.OnValueChanged += OnNetworkSocialRatingChanged;

            // Values that arrived with the spawn do not fire OnValueChanged, so each client
            // handler is called once by hand to show them.
            OnNetworkReadyToPlayChanged(default, NetworkReadyToPlay.Value);

            OnNetworkNicknameChanged(string.Empty, NetworkNickname.Value);
            OnNetworkTagChanged(string.Empty, NetworkTag.Value);
            OnNetworkNicknameColorChanged(default, NetworkNicknameColor.Value);
            OnNetworkTagColorChanged(default, NetworkTagColor.Value);
            OnNetworkXsollaIDChanged(string.Empty, NetworkXsollaID.Value);
            OnNetworkRatingChanged(0, NetworkRating.Value);
            OnNetworkLevelChanged(0, NetworkLevel.Value);
            OnNetworkSocialRatingChanged(0, NetworkSocialRating.Value);
        }
        #endregion

        //Assigning to reduce GC pressure
        _rpcOwnerClientId = new ulong[] { OwnerClientId };
    }

    /// <summary>
    /// Undoes the Awake and OnNetworkSpawn subscriptions. For the local player it also drops the
    /// owner-only event hooks and signals the disconnect.
    /// </summary>
    public override void OnNetworkDespawn()
    {
        Logger.Log(_logStart + " disconnected!");

        Data.Player.ModelScaleChanged-= OnModelScaleChanged;
        Data.Player.NicknameLoaded -= OnNicknameLoaded;
        Data.Player.HeightLoaded -= UpdateHeight;

        #region Unsubscriptions
        NetworkNickname.OnValueChanged -= OnNetworkNicknameChanged;
        NetworkTag.OnValueChanged -= OnNetworkTagChanged;
        NetworkNicknameColor.OnValueChanged -= OnNetworkNicknameColorChanged;
        NetworkTagColor.OnValueChanged -= OnNetworkTagColorChanged;
        NetworkXsollaID.OnValueChanged -= OnNetworkXsollaIDChanged;
        NetworkRating.OnValueChanged -= OnNetworkRatingChanged;
        NetworkLevel.OnValueChanged -= OnNetworkLevelChanged;
        NetworkSocialRating.OnValueChanged -= OnNetworkSocialRatingChanged;
        NetworkUGSID.OnValueChanged -= OnNetworkUGSIDChanged;

        if (Utils.IsNotServer)
        {
            NetworkTeam.OnValueChanged -= OnNetworkTeamChanged;
            NetworkReadyToPlay.OnValueChanged -= OnNetworkReadyToPlayChanged;
        }
        else
        {
            NetworkHeight.OnValueChanged -= OnNetworkHeightChanged;
            NetworkMarkerSkin.OnValueChanged -= OnNetworkMarkerSkinChanged;
            NetworkPodSkin.OnValueChanged -= OnNetworkPodSkinChanged;
        }
        #endregion

        if (IsLocalPlayer)
        {
            UnsubscribeFromEvents();

            Data.LocalPlayerDisconnected.Raise(true);
        }

        // Restores normal speed, because ChangeTimeScaleClientRpc may have changed Time.timeScale
        // during the session.
        Time.timeScale = 1f;

        base.OnNetworkDespawn();
    }

    public override void OnDestroy()
    {
        PlayersRegistry.Unregister(Player);
        base.OnDestroy();
    }

    /// <summary>
    /// Owner-only hooks that keep NetworkKDO, NetworkScore and the voice ban status current.
    /// </summary>
    void SubscribeForEvents()
    {
        Data.StatusBar.KDOChanged += OnKDOChanged;
        Data.Killstreak.ScoreChanged += OnKillstreakScoreChanged;
        Violations.Instance.ViolationsChanged += UpdateViolationsInfo;
    }

    /// <summary>
    /// Each source is checked for null first, since during teardown these objects can already be
    /// gone.
    /// </summary>
    void UnsubscribeFromEvents()
    {
        if (Data.StatusBar != null)
            Data.StatusBar.KDOChanged -= OnKDOChanged;

        if (Data.Killstreak != null)
            Data.Killstreak.ScoreChanged -= OnKillstreakScoreChanged;

        if (Violations.Instance != null)
            Violations.Instance.ViolationsChanged -= UpdateViolationsInfo;

        if (_csInteractor != null)
        {
            _csInteractor.NetworkAdminId.OnValueChanged -= OnRoomAdminChanged;
        }
    }

    /// <summary>
    /// Shuts down the NetworkManager when the application quits, if one exists.
    /// </summary>
    private void OnApplicationQuit()
    {
        if (NetworkManager.Singleton != null)
            NetworkManager.Singleton.Shutdown();
    }
    #endregion

    #region External callbacks from services

    /// <summary>
    /// Only the local player, or an offline instance, signals availability and then tells the
    /// server, which raises ClientSpawnFinished there.
    /// </summary>
    private void SpawnFinished()
    {
        if (Utils.IsOffline || IsLocalPlayer)
        {
            Data.LocalPlayerAvailable.Raise(true);

            SpawnFinishedServerRpc();
        }
    }

    [ServerRpc]
    void SpawnFinishedServerRpc()
    {
        Data.ClientSpawnFinished.Raise(true);
    }
    #endregion

    #region General methods
    /// <summary>
    /// Server logs get a plain tag and client logs a cyan-colored one, both followed by the owner
    /// id.
    /// </summary>
    private void InitLogStart()
    {
        string netSide = Utils.IsServer ? $"[{nameof(NetworkPlayer)}] [Player {OwnerClientId}]" : $"<color=cyan>[{nameof(NetworkPlayer)}]</color> [Player {OwnerClientId}]";
        _logStart = netSide;
    }

    /// <summary>
    /// The flags select a role: isLocal only deactivates the other-client objects; isServer
    /// destroys the owner-only lists; isClient destroys both the owner-only and the
    /// local-and-server lists. isServer is checked first, so passing both server and client acts as
    /// server.
    /// </summary>
    void RemoveExcessObjects(bool isLocal = false, bool isServer = false, bool isClient = false)
    {
        //Additional scripts, like PlayerUI
        void RemoveLocalAndServerObjects()
        {
            //Components
            for (int i = 0; i < _localAndServerComponents.Count; i++)
            {
                Destroy(_localAndServerComponents[i]);
            }

            //GameObjects
            for (int i = 0; i < _localAndServerObjects.Count; i++)
            {
                Destroy(_localAndServerObjects[i]);
            }
        }

        void RemoveLocalObjects()
        {
            //Components
            for (int i = 0; i < _localOnlyComponents.Count; i++)
            {
                Destroy(_localOnlyComponents[i]);
            }

            //GameObjects
            for(int i = 0;  i < _localOnlyObjects.Count; i++)
            {
                Destroy(_localOnlyObjects[i]);
            }
        }

        //On local player all objects on other clients must be removed
        if (isLocal)
        {
            for(int i = 0; i < _otherClientsOnlyObjects.Count; i++)
            {
                _otherClientsOnlyObjects[i].SetActive(false);
            }
        }

        if (isServer)
        {
            RemoveLocalObjects();
            return;
        }

        if(isClient)
        {
            RemoveLocalObjects();
            RemoveLocalAndServerObjects();
            return;
        }
    }

    /// <summary>
    /// Reads the Moderator user attribute on the owner and compares it with the text of
    /// true.ToString(), which is "True". Any attribute error leaves the flag false.
    /// </summary>
    void CheckModeratorState()
    {
        if (Auth.Instance == null || Auth.Instance.LoggedIn == false)
            return;

        UserAttribute attribute = UserAttributes.Instance.GetAttribute("Moderator", out UserAttributes.AttributesError error);

        if (error == UserAttributes.AttributesError.None)
        {
            if (attribute.value == true.ToString())
            {
                BecomeModerator();
            }
        }
    }

    /// <summary>
    /// Writing the picked asset ids makes the server respawn marker and pods with those skins
    /// through its OnValueChanged handlers.
    /// </summary>
    void SetEquipmentSkins()
    {
        if (Skins.Instance.TryGetPickedSkin(ItemCategory.Weapon, out var marker_item))
        {
            NetworkMarkerSkin.Value = marker_item.AssetID;
        }

        if (Skins.Instance.TryGetPickedSkin(ItemCategory.Pod, out var pod_item))
        {
            NetworkPodSkin.Value = pod_item.AssetID;
        }
    }

    /// <summary>
    /// Runs at spawn and on every ViolationsChanged. The owner reads its own voice ban state and
    /// forwards it, so the server and then all clients hold the same value.
    /// </summary>
    public void UpdateViolationsInfo()
    {
        if (!IsLocalOrOffline)
            return;

        if (!Auth.ExistsAndLoggedIn)
            return;

        _hasVoiceBan = Violations.Instance.HasVoiceBan;

        Logger.Log(string.Format("{0} [{1}] Has voice ban: {2}", _logStart, nameof(UpdateViolationsInfo), _hasVoiceBan));

        SetViolationsInfoServerRpc(_hasVoiceBan);
    }

    /// <summary>
    /// Stores the value on the server and rebroadcasts it to all clients when any are connected.
    /// </summary>
    [ServerRpc]
    void SetViolationsInfoServerRpc(bool hasVoiceBan)
    {
        if (Utils.IsServer)
        {
            _hasVoiceBan = hasVoiceBan;

            if (Utils.HasClients)
            {
                SetViolationsInfoClientRpc(hasVoiceBan);
            }
        }
    }

    [ClientRpc]
    void SetViolationsInfoClientRpc(bool hasVoiceBan)
    {
        if (Utils.IsClient)
        {
            Logger.Log(_logStart + " In SetViolationsInfoClientRpc; Has voice ban: " + _hasVoiceBan);

            _hasVoiceBan = hasVoiceBan;
        }
    }

    /// <summary>
    /// The local player sends both the model scale and the rig scale. The server relays them to all
    /// clients, and every copy except the owner's applies them.
    /// </summary>
    public void OnModelScaleChanged()
    {
        if (!IsLocalPlayer)
            return;

        UpdateClientScaleServerRpc(Data.playerModel.transform.localScale, Player.transform.localScale);
    }

    [ServerRpc]
    void UpdateClientScaleServerRpc(Vector3 modelScale, Vector3 playerScale)
    {
        if (Utils.IsServer)
        {
            if (Utils.HasClients == false)
                return;

            UpdateClientScaleClientRpc(modelScale, playerScale);
        }
    }

    [ClientRpc]
    void UpdateClientScaleClientRpc(Vector3 modelScale, Vector3 playerScale)
    {
        if (Utils.IsClient)
        {
            if (IsLocalPlayer)
                return;

            Data.playerModel.transform.localScale = modelScale;
            Player.transform.localScale = playerScale;
        }
    }

    /// <summary>
    /// Only the local player's instance acts. Callers pass clientRpcParams to choose which clients
    /// receive it.
    /// </summary>
    [ClientRpc]
    public void UpdateBlinkClientRpc(bool open, ClientRpcParams clientRpcParams = default)
    {
        if (Utils.IsClient)
        {
            if (!IsLocalPlayer)
                return;

            if (open)
            {
                Data.blink.OpenEyes(true, true);
            }
            else
            {
                Data.blink.CloseEyes(true, true);
            }
        }
    }

    /// <summary>
    /// Moves the local rig to the position while keeping its current rotation; recenter is passed
    /// on to Player.MoveToPoint.
    /// </summary>
    [ClientRpc]
    public void MoveToPointClientRpc(Vector3 position, bool recenter = true, ClientRpcParams clientRpcParams = default)
    {
        if (Utils.IsClient)
        {
            if (IsLocalPlayer)
                Data.Player.MoveToPoint(position, transform.rotation, recenter);
        }
    }

    /// <summary>
    /// Local-only and deduplicated: an unchanged state sends nothing, and a change updates the
    /// local flag and then the server copy.
    /// </summary>
    public void UpdateNetworkModeLevelLoaded(bool state)
    {
        if (!IsLocalPlayer)
            return;

        if (NetworkModeLevelLoaded == state)
            return;

        NetworkModeLevelLoaded = state;

        UpdateNetworkModeLevelLoadedServerRpc(state);
    }

    [ServerRpc]
    void UpdateNetworkModeLevelLoadedServerRpc(bool state)
    {
        if (Utils.IsServer)
        {
            NetworkModeLevelLoaded = state;
        }
    }

    public void UpdateRestartLevelLoaded(bool state)
    {
        if (!IsLocalPlayer)
            return;

        if (RestartLevelLoaded == state)
            return;

        RestartLevelLoaded = state;

        UpdateRestartLevelLoadedServerRpc(state);
    }

    [ServerRpc]
    void UpdateRestartLevelLoadedServerRpc(bool state)
    {
        if (Utils.IsServer)
        {
            RestartLevelLoaded = state;
        }
    }
    #endregion

    #region Environment methods

    /// <summary>
    /// Only the server writes the team. An unchanged value is skipped so that clients do not redraw
    /// team icons needlessly.
    /// </summary>
    public void ChangeTeam(TeamName team)
    {
        //Change on server, because it is the source of truth
        if (Utils.IsNotServer)
            return;

        //Check if already have that team
        if (NetworkTeam.Value == team)
            return;

        //Update info
        NetworkTeam.Value = team;
    }

    /// <summary>
    /// The increment can be negative. For example, with 2 pods active, +1 gives 3, and SpawnPods
    /// will then refuse to spawn more until the count drops.
    /// </summary>
    public void UpdateActivePodsNumber(int increment)
    {
        if (!IsOwner)
            return;

        NetworkPodsActive.Value += increment;

        Logger.Log(_logStart + $" In UpdateActivePodsNumber; NetworkPodsActive: {NetworkPodsActive.Value}");
    }

    /// <summary>
    /// When the local player grabs a networked object still owned by the server, it asks the server
    /// for ownership of that object.
    /// </summary>
    public void OnSelectGrabbable(SelectEnterEventArgs eventArgs)
    {
        if (IsLocalPlayer && ((Component)eventArgs.interactableObject).transform.TryGetComponent(out NetworkObject no) && no.IsOwnedByServer)
        {
            RequestGrabbableOwnershipServerRpc(OwnerClientId, no);
        }
    }

    /// <summary>
    /// The server checks ownership again, so when two clients ask at once, only the first request
    /// changes the owner; later ones find the object already owned by a client and do nothing.
    /// </summary>
    [ServerRpc]
    public void RequestGrabbableOwnershipServerRpc(ulong newOwnerClientId, NetworkObjectReference networkObjectReference)
    {
        if (networkObjectReference.TryGet(out NetworkObject networkObject))
        {
            if (networkObject != null && networkObject.IsOwnedByServer)
            {
                networkObject.ChangeOwnership(newOwnerClientId);
            }
        }
    }

    /// <summary>
    /// The marker spawns at the marker socket's position at call time; the pods spawn through their
    /// own RPC.
    /// </summary>
    public void SpawnInventory(bool spawnMarker, bool spawnPods)
    {
        if (IsOwner)
        {
            if (spawnMarker)
            {
                SpawnMarkerServerRpc(Data.MarkerSocket.transform.position);
            }

            if (spawnPods)
            {
                SpawnPodsServerRpc();
            }
        }
    }

    /// <summary>
    /// Server-only and skipped when the player already has a marker. The default template is used
    /// unless NetworkMarkerSkin names a skin in the server catalog; the coroutine then handles
    /// retries and ownership.
    /// </summary>
    public void SpawnMarker(Vector3 position)
    {
        if (!IsServer)
            return;

        Logger.Log(_logStart + " In SpawnMarker");

        if (Player.Marker != null)
            return;

        Logger.Log(_logStart + string.Format(" Trying to get marker template for {0}", NetworkMarkerSkin.Value));

        //Getting marker template
        GameObject template = Data.markerTemplate.gameObject;

        if (ServerSkinsProvider.Instance.AllSkins.TryGetSkinByID(NetworkMarkerSkin.Value.ToString(), out SkinItem skin))
        {
            template = skin.SourceModel;
        }

        Logger.Log(_logStart + " Template is " + template.name);

        //Instantiating new marker with enough attempts
        StartCoroutine(MarkerSpawnCheckRoutine(template, position));
    }

    /// <summary>
    /// Ownership is not required, so any client may request a marker for this player.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void SpawnMarkerServerRpc(Vector3 markerSpawnPos)
    {
        if (Utils.IsServer)
        {
            SpawnMarker(markerSpawnPos);
        }
    }

    /// <summary>
    /// Each loop first tries Player.SpawnMarker and waits a second, repeating while the result is
    /// null; two null results mean three tries over about two seconds. Once a marker exists,
    /// ownership is moved to this player and checked again every half second. Clients are then told
    /// to initialise it, and a six-second MarkerInit callback is awaited from the owner.
    /// </summary>
    IEnumerator MarkerSpawnCheckRoutine(GameObject template, Vector3 pos)
    {
        bool successSpawn = false;
        NetworkObject markerNO = null;

        while (successSpawn == false)
        {
            if (markerNO != null)
            {
                //Owner should be given to player
                if (markerNO.OwnerClientId != OwnerClientId)
                {
                    markerNO.ChangeOwnership(OwnerClientId);
                    yield return Utils.WaitForSeconds(0.5f);
                    continue;
                }

                //Others should be notified
                if (Utils.HasClients)
                    InitMarkerClientRpc(markerNO, true);

                //Waiting for client to receive spawn request
                CallbackInfo callback = new CallbackInfo
                {
                    Type = RpcCallbackType.MarkerInit,
                    ClientId = OwnerClientId,
                    Time = 6f,
                    OnSuccess = () => { Logger.Log(_logStart + " Received " + RpcCallbackType.MarkerInit + " callback!"); }
                };

                // On timeout the init is resent without asking for a second callback, but only if
                // the owner is still connected and the marker still exists.
                callback.OnError = () =>
                {
                    if (Utils.NGOContains(callback.ClientId) == false || markerNO == null)
                        return;

                    Logger.LogError(_logStart + $" {RpcCallbackType.MarkerInit} callback wasn't received! Trying once more");

                    if (Utils.HasClients)
                        InitMarkerClientRpc(markerNO, false);
                };

                //In case of possibly passed initialization of cso
                if (_csInteractor == null)
                {
                    InitClientServerInteractor();
                }
                _csInteractor.RpcCallbacks.WaitForCallback(callback);

                //Stopping while
                successSpawn = true;
            }
            else
            {
                markerNO = Player.SpawnMarker(template, pos);

                yield return Utils.WaitForSeconds(1f);
            }
        }
    }

    /// <summary>
    /// Server-only. It refuses once more than 2 pods are active, uses the skin's model when
    /// NetworkPodSkin is found in the catalog, and otherwise the default template. Each pod
    /// reference handed back is sent to the owner only, to be put into its socket.
    /// </summary>
    public void SpawnPods()
    {
        if (!IsServer)
            return;

        Logger.Log(_logStart + " [SpawnPods]");

        if (NetworkPodsActive.Value > 2)
            return;

        Logger.Log(_logStart + string.Format(" Trying to get pod template for {0}", NetworkPodSkin.Value));

        //Getting pod template
        GameObject template = null;
        if (ServerSkinsProvider.Instance.AllSkins.TryGetSkinByID(NetworkPodSkin.Value.ToString(), out SkinItem skin))
        {
            template = skin.SourceModel;
        }
        else
        {
            template = Data.podTemplate.gameObject;
        }

        Logger.Log(_logStart + " Template is " + template.name);

        ClientRpcParams clientRpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = _rpcOwnerClientId } };
        Player.SpawnPods(template, NetworkPodsActive.Value, (Action<NetworkObjectReference>)(k =>
        {
            if (Utils.HasClients == false)
                return;

            InitPodClientRpc(k, clientRpcParams);
        }));
    }
    #endregion

    #region Testing

    /// <summary>
    /// Ownership is not required, so any client may trigger pod spawning for this player.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void SpawnPodsServerRpc()
    {
        SpawnPods();
    }

    /// <summary>
    /// Only the owner's client acts. It polls every frame until the pod's NetworkObject has arrived
    /// on this client and then places the pod with a forced socket interaction.
    /// </summary>
    [ClientRpc]
    void InitPodClientRpc(NetworkObjectReference podReference, ClientRpcParams clientRpcParams = default)
    {
        if (Utils.IsClient)
        {
            if (!IsLocalPlayer)
                return;

            StartCoroutine(InitPod());
        }

        // Tries once a frame until the pod has arrived on this client.
        IEnumerator InitPod()
        {
            bool success = false;
            while (success == false)
            {
                Logger.Log(_logStart + $" Trying to force socket interaction with Pod; NO id: {podReference.NetworkObjectId}");

                if (podReference.TryGet(out NetworkObject pod))
                {
                    if (pod.TryGetComponent(out Paintball_Pod pod_Component))
                    {
                        Player.ForceSocketInteraction(pod_Component.Interactable, false);
                        success = true;
                    }
                }

                if (success == false)
                    yield return null;
            }
        }
    }

    /// <summary>
    /// Every client links the marker to this player. The owner's client also sockets it and, when
    /// asked, confirms MarkerInit to the server so that the server's callback wait succeeds.
    /// </summary>
    [ClientRpc]
    void InitMarkerClientRpc(NetworkObjectReference markerReference, bool callbackRequired)
    {
        if (Utils.IsClient)
        {
            StartCoroutine(InitMarker());
        }

        // Tries once a frame until the marker has arrived on this client.
        IEnumerator InitMarker()
        {
            bool success = false;
            while (success == false)
            {
                if (markerReference.TryGet(out NetworkObject marker))
                {
                    if (marker.TryGetComponent(out Paintball_Marker marker_Component))
                    {
                        Player.InitMarker(marker_Component);

                        if (IsLocalPlayer)
                        {
                            Player.ForceSocketInteraction(marker_Component.Interactable, true);

                            if (Player.Marker != null & callbackRequired)
                            {
                                if (_csInteractor == null)
                                    InitClientServerInteractor();

                                _csInteractor.RpcCallbacks.CallbackServerRpc(OwnerClientId, RpcCallbackType.MarkerInit);
                            }
                        }

                        success = true;
                    }
                }

                if (success == false)
                    yield return null;
            }
        }
    }

    /// <summary>
    /// Runs the moderator check on the caller's account, then spawns a marker at each registered
    /// player's socket and their pods. The action runs later, once the attribute lookup answers.
    /// </summary>
    [ServerRpc]
    public void SpawnAllInventoryServerRpc()
    {
        Logger.Log(_logStart + " [SpawnAllInventoryServerRpc]");

        IfModDo(() =>
        {
            for (int i = 0; i < PlayersRegistry.Count; i++)
            {
                Player player = (Player)PlayersRegistry.Players[i];
                player.Network.SpawnMarker(player.Data.MarkerSocket.transform.position);
                player.Network.SpawnPods();
            }
        });
    }

    /// <summary>
    /// After the same moderator check, destroys every marker and pod in the scene, including
    /// inactive ones.
    /// </summary>
    [ServerRpc]
    public void DeleteAllInventoryServerRpc()
    {
        Logger.Log(_logStart + " [DeleteAllInventoryServerRpc]");

        IfModDo(() =>
        {
            var markers = FindObjectsByType<Paintball_Marker>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            var pods = FindObjectsByType<Paintball_Pod>(FindObjectsInactive.Include, FindObjectsSortMode.None);

            for (int i = 0; i < markers.Length; i++)
            {
                Destroy(markers[i].gameObject);
            }

            for (int i = 0; i < pods.Length; i++)
            {
                Destroy(pods[i].gameObject);
            }
        });
    }
    #endregion

    #region Player hit

    /// <summary>
    /// Sending server request to validate hit
    /// </summary>
    /// <param name="playerHitId"></param>
    /// <param name="shootPos"></param>
    /// <param name="hitPos"></param>
    public void ProcessHit(ulong shooterId, ulong playerHitId, ulong rtt, Vector3 shootPos, Vector3 hitPos)
    {
        if (shooterId == playerHitId)
            return;

        ProcessHitServerRpc(playerHitId, rtt, HitPing, shootPos, hitPos);
    }

    /// <summary>
    /// Server side: the instance receiving the RPC is the shooter, and its OwnerClientId is passed
    /// to HitProcessor as such.
    /// </summary>
    [ServerRpc]
    public void ProcessHitServerRpc(ulong playerHitId, ulong rtt, float ping, Vector3 shootPos, Vector3 hitPos)
    {
        if (Utils.IsNotServer)
            return;

        //Cannot be hit when dead
        if (Dead)
        {
            // A dead shooter's hit gets through only with TradeChance percent odds.
            // Random.Range(1, 101) yields 1 to 100, so with TradeChance 30, rolls 31 to 100 drop
            // the hit.
            if (UnityEngine.Random.Range(1, 101) > _game.GameMode.ModeInfo.TradeChance)
                return;
        }

        _hitProcessor.ProcessHit(OwnerClientId, playerHitId, rtt, ping, shootPos, hitPos);
    }

    /// <summary>
    /// Updating clients info
    /// </summary>
    /// <param name="hitPlayerId"></param>
    /// <param name="shootPos"></param>
    /// <param name="hitPos"></param>
    /// <param name="stillAlive"></param>
    [ClientRpc]
    void ProcessHitClientRpc(ulong hitPlayerId, Vector3 shootPos, Vector3 hitPos, bool stillAlive)
    {
        if (Utils.IsClient)
        {
            bool isAdmin = PlayerUtils.LocalPlayerType == PlayerPrefabType.Spectator;
            bool isHit = IsLocalPlayer && OwnerClientId == hitPlayerId;

            if (isAdmin || isHit)
            {
                Player.HandleLocalHit(shootPos, hitPos, stillAlive);
            }
        }
    }

    /// <summary>
    /// Server-only, and it acts only on the shot player's own instance and only while that player
    /// was not killed this round. With HitCount 3, the count goes 1, 2, 3; the third hit makes
    /// stillAlive false and leads to Kill. With InfiniteHealth the count is not raised and the
    /// player is never killed by hits.
    /// </summary>
    public void ApplyHit(NetworkPlayer shotPlayer, NetworkPlayer shooter, Vector3 shootPos, Vector3 hitPos)
    {
        if (!IsServer)
            return;

        if (shotPlayer != this)
            return;

        if (KilledInRound)
            return;

        //Increasing hit count
        bool stillAlive;
        if (_game.GameMode.ModeInfo.InfiniteHealth == false)
        {
            NetworkHitCount.Value++;

            stillAlive = NetworkHitCount.Value < _game.GameMode.ModeInfo.HitCount;
        }
        else
            stillAlive = true;

        if (Utils.HasClients)
            ProcessHitClientRpc(shotPlayer.OwnerClientId, shootPos, hitPos, stillAlive);

        Logger.Log(_logStart + string.Format(" PlayerId: {0}; HitCount/ToEliminate: {1}/{2}", shotPlayer.OwnerClientId, NetworkHitCount.Value, _game.GameMode.ModeInfo.HitCount));

        if (stillAlive)
            return;

        Kill(shotPlayer, shooter);
    }

    /// <summary>
    /// Increasing killing count
    /// </summary>
    /// <param name="shotPlayer"></param>
    /// <param name="shooter"></param>
    public void Kill(NetworkPlayer shotPlayer, NetworkPlayer shooter)
    {
        if (!IsServer)
            return;

        if (shotPlayer == this)
        {
            if (KilledInRound)
                return;

            _lastDeathTime = NetworkManager.Singleton.ServerTime;
            NetworkKilledInRound.Value = true;
            NetworkHit.Value = true;

            if(Utils.HasClients)
                KillClientRpc();

            if(shooter != null)
            {
                shooter.OtherPlayerKilled(NetworkObject);

                if(_game.GameMode.SameTeam(OwnerClientId, shooter.OwnerClientId))
                    shooter.AddTeamKill();
            }

            Killed?.Invoke(this);

            Logger.Log(_logStart + string.Format(" Kill happened; NetworkHit: {0}; Death Time: {1}", 
                NetworkHit.Value, _lastDeathTime.Time));
        }
    }

    /// <summary>
    /// Unlike Kill, it skips the KilledInRound check, credits nobody, does not raise Killed, and
    /// tells only the owner's client.
    /// </summary>
    public void SpawnKill()
    {
        if (!IsServer)
            return;

        _lastDeathTime = NetworkManager.Singleton.ServerTime;
        NetworkKilledInRound.Value = true;
        NetworkHit.Value = true;

        ClientRpcParams clientRpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = _rpcOwnerClientId } };

        if (Utils.HasClients)
            SpawnKillClientRpc(clientRpcParams);
    }

    /// <summary>
    /// Every client runs it, and IsLocalPlayer tells Player.Kill whether this copy is the owner's.
    /// </summary>
    [ClientRpc]
    void KillClientRpc()
    {
        Data.ServerPlayerKilled.Raise(true);

        Player.Kill(IsLocalPlayer, true, false);
    }

    [ClientRpc]
    void SpawnKillClientRpc(ClientRpcParams rpcParams = default)
    {
        Data.ServerPlayerKilled.Raise(true);

        // Same call as KillClientRpc but with the other two flags, marking a spawn kill.
        Player.Kill(IsLocalPlayer, false, true);

        //Calming down annoying trackers on restart
        Data.Trackers.transform.position = Vector3.up * 3f;
    }


    /// <summary>
    /// Server-side credit for a kill: raises KilledSomebody on the server and forwards the victim
    /// reference to the owner's client only.
    /// </summary>
    public void OtherPlayerKilled(NetworkObjectReference playerNORef)
    {
        if (!IsServer)
            return;

        KilledSomebody?.Invoke(this);

        ClientRpcParams clientRpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = _rpcOwnerClientId } };

        if (Utils.HasClients)
            OtherPlayerKilledClientRpc(playerNORef, clientRpcParams);
    }

    /// <summary>
    /// On the owner's client the victim reference is resolved to its Player. KilledSomebody is
    /// raised on this side too, and then the local Player is told about the kill.
    /// </summary>
    [ClientRpc]
    void OtherPlayerKilledClientRpc(NetworkObjectReference playerNORef, ClientRpcParams rpcParams = default)
    {
        if (Utils.IsClient)
        {
            if (!IsLocalPlayer)
                return;

            if (playerNORef.TryGet(out var playerNO))
            {
                if (playerNO.transform.TryGetComponent(out Player player))
                {
                    KilledSomebody?.Invoke(this);

                    Player.OtherPlayerKilled(player);
                }
            }
        }
    }
    #endregion

    #region Player Revive

    /// <summary>
    /// Revive processing on server
    /// </summary>
    /// <param name="playerId"></param>
    /// <param name="enableInput"></param>
    public void Revive(ulong playerId, bool enableInput, bool fullRevive, float enablingDelay = 0f)
    {
        if (!Utils.IsServer)
            return;

        if (playerId == OwnerClientId)
        {
            NetworkHitCount.Value = 0;
            NetworkHit.Value = false;

            if (fullRevive)
                NetworkKilledInRound.Value = false;

            if (Utils.HasClients)
                ReviveClientRpc(enableInput, enablingDelay);

            Revived?.Invoke(this);

            Logger.Log(_logStart + $" Revive happened; NetworkHit is {NetworkHit.Value}");
        }
    }

    /// <summary>
    /// Every client revives its copy, and IsLocalPlayer decides whether it is handled as the local
    /// rig.
    /// </summary>
    [ClientRpc]
    public void ReviveClientRpc(bool enableInput, float enablingDelay)
    {
        if (Utils.IsClient)
        {
            Player.Revive(enableInput, IsLocalPlayer, enablingDelay);
        }
    }

    /// <summary>
    /// Same server state changes as Revive, but the owner's client skips the visual revive.
    /// PreparationRoutineLocal revives the local rig on its own.
    /// </summary>
    public void ReviveNonLocal(ulong playerId, bool enableInput, bool fullRevive, float enablingDelay = 0f)
    {
        if (!Utils.IsServer)
            return;

        if (playerId == OwnerClientId)
        {
            NetworkHitCount.Value = 0;
            NetworkHit.Value = false;

            if (fullRevive)
                NetworkKilledInRound.Value = false;

            if (Utils.HasClients)
                ReviveNonLocalClientRpc(enableInput, enablingDelay);

            Revived?.Invoke(this);

            Logger.Log(_logStart + $" ReviveNonLocal happened; NetworkHit is {NetworkHit.Value}");
        }
    }

    [ClientRpc]
    public void ReviveNonLocalClientRpc(bool enableInput, float enablingDelay)
    {
        if (Utils.IsClient)
        {
            if (!IsLocalPlayer)
                Player.Revive(enableInput, false, enablingDelay);
        }
    }
    #endregion

    #region Environment utils

    /// <summary>
    /// Tells only the owner's client where a hit landed, so it can react through
    /// OnPlayerShotHappened.
    /// </summary>
    public void NotifyHitHappened(Vector3 hitPos)
    {
        if (Utils.IsNotServer)
            return;

        ClientRpcParams clientRpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = _rpcOwnerClientId } };

        if (Utils.HasClients)
            NotifyHitHappenedClientRpc(hitPos, clientRpcParams);
    }

    [ClientRpc]
    void NotifyHitHappenedClientRpc(Vector3 hitPos, ClientRpcParams clientRpcParams = default)
    {
        if (Utils.IsClient)
        {
            if (!IsLocalPlayer)
                return;

            Data.Player.OnPlayerShotHappened(hitPos);
        }
    }
    #endregion

    #region Mode related methods

    /// <summary>
    /// Asks the server to end the waiting phase; the server does nothing unless the mode's current
    /// state is WaitingForPlayers.
    /// </summary>
    public void TriggerTransitionToModeLevel()
    {
        TriggerTransitionToModeLevelServerRPC();
    }

    [ServerRpc]
    void TriggerTransitionToModeLevelServerRPC()
    {
        if (_game.GameMode.State is WaitingForPlayers state)
        {
            state.FinishState();
        }
    }

    /// <summary>
    /// Sent to all clients, so every copy of this player changes input state.
    /// </summary>
    public void ChangeInputState(bool state)
    {
        if (!IsServer)
            return;

        if (Utils.HasClients)
            ChangeInputStateClientRpc(state);
    }

    [ClientRpc]
    public void ChangeInputStateClientRpc(bool state)
    {
        if (Utils.IsClient)
        {
            Player.ChangeInputState(state);
        }
    }

    /// <summary>
    /// Freezes or unfreezes every client's copy of this player.
    /// </summary>
    public void ChangeFreezeState(bool state)
    {
        if (!IsServer)
            return;

        if (Utils.HasClients)
            ChangeFreezeStateClientRpc(state);
    }

    [ClientRpc]
    public void ChangeFreezeStateClientRpc(bool state)
    {
        if (Utils.IsClient)
        {
            if (state)
                Player.Freeze();
            else
                Player.UnFreeze();
        }
    }

    /// <summary>
    /// Shows or hides the game info only on the owner's client.
    /// </summary>
    public void UpdateGameInfoVisibleState(bool state)
    {
        if (!IsServer)
            return;

        ClientRpcParams clientRpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = _rpcOwnerClientId } };

        if (Utils.HasClients)
            UpdateGameInfoVisibleStateClientRpc(state, clientRpcParams);
    }

    [ClientRpc]
    void UpdateGameInfoVisibleStateClientRpc(bool state, ClientRpcParams clientRpcParams = default)
    {
        if (Utils.IsClient)
        {
            if (!IsLocalPlayer)
                return;

            if (state)
                Player.ShowGameInfo();
            else
                Player.HideGameInfo();
        }
    }

    /// <summary>
    /// Server-only. It stores the info marked as initialised and sends the info passed in to the
    /// owner's client.
    /// </summary>
    public void UpdatePlayerModeInfo(PlayerGameModeInfo info)
    {
        if (!IsServer)
            return;

        _playerModeInfo = info;
        _playerModeInfo.Initialized = true;

        ClientRpcParams clientRpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = _rpcOwnerClientId } };

        if (Utils.HasClients)
            UpdatePlayerModeInfoClientRpc(info, clientRpcParams);
    }

    /// <summary>
    /// The owner asks the server for its view of the body and hand positions, which come back to
    /// the owner only with an empty colliders string.
    /// </summary>
    public void DebugDoll()
    {
        DebugDollServerRpc();
    }

    [ServerRpc]
    void DebugDollServerRpc()
    {
        ClientRpcParams clientRpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = _rpcOwnerClientId } };

        if (Utils.HasClients)
            DebugDollClientRpc(transform.position, Data.leftHandPhysics.transform.position, Data.rightHandPhysics.transform.position, string.Empty, clientRpcParams);
    }

    [ClientRpc]
    void DebugDollClientRpc(Vector3 playerPos, Vector3 leftHandPos, Vector3 rightHandPos, FixedString4096Bytes collidersInfo, ClientRpcParams clientRpcParams = default)
    {
        if (Utils.IsClient)
        {
            if (!IsLocalPlayer)
                return;

            Player.DebugDoll(playerPos, leftHandPos, rightHandPos, collidersInfo.ToString());
        }
    }
    #endregion

    #region Social Rating methods

    /// <summary>
    /// Ownership is not required, so any client can add a like; the server adds 1 to this player's
    /// social rating.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void ApplyLikeServerRpc()
    {
        if (Utils.IsNotServer)
            return;

        _game.GetComponent<SocialRating>().UpdateRatingServer(this, 1);
    }

    /// <summary>
    /// The disliking player is taken from the RPC sender id. Only when the server itself calls is
    /// the callerClientId argument used. For example, client 5 calling resolves client 5's player
    /// object; a server call with callerClientId 3 resolves client 3's. A caller without a player
    /// object is logged and ignored.
    /// </summary>
    [ServerRpc(RequireOwnership = false)]
    public void ApplyDislikeServerRpc(ulong callerClientId, ServerRpcParams serverRpcParams = default)
    {
        if (Utils.IsNotServer)
            return;

        ulong senderId = serverRpcParams.Receive.SenderClientId;
        NetworkObject callerNO = NetworkManager.Singleton.ConnectedClients.TryGetValue(senderId == NetworkManager.ServerClientId ? callerClientId : senderId, out NetworkClient caller) ? caller.PlayerObject : null;

        if (callerNO == null)
        {
            Logger.LogError(_logStart + $" [ApplyDislikeServerRpc] callerNO is null!");
            return;
        }

        NetworkPlayer callerNP = callerNO.GetComponent<NetworkPlayer>();

        _game.GetComponent<SocialRating>().ApplyDislikeServer(callerNP, this);
    }
    
    /// <summary>
    /// The moderator check runs on the caller's account; the target is looked up by clientId among
    /// connected clients and banned.
    /// </summary>
    [ServerRpc]
    public void BanServerRpc(ulong clientId)
    {
        IfModDo(() =>
        {
            NetworkManager.Singleton.ConnectedClients[clientId].PlayerObject.GetComponent<NetworkPlayer>().Ban();
        });
    }

    /// <summary>
    /// Server-only; tells the target's own client to apply the ban locally.
    /// </summary>
    public void Ban()
    {
        if (Utils.IsNotServer)
            return;

        ClientRpcParams clientRpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = _rpcOwnerClientId } };

        if (Utils.HasClients)
            BanClientRpc(clientRpcParams);
    }

    [ClientRpc]
    public void BanClientRpc(ClientRpcParams clientRpcParams = default)
    {
        Violations.Instance.ApplyBan();
    }
    #endregion

    #region Getting player nickname

    /// <summary>
    /// Server-only; clients show or hide the ready icon through OnNetworkReadyToPlayChanged.
    /// </summary>
    public void UpdateReadyToPlay(bool state)
    {
        if (Utils.IsNotServer)
            return;

        NetworkReadyToPlay.Value = state;
    }

    /// <summary>
    /// The owner publishes its nickname. Only when colors are unlocked and auth is initialised does
    /// it also publish the tag and the nickname and tag colors from user attributes. Colors are
    /// parsed from HTML strings and only RGB is sent; clients put alpha back as 1.
    /// </summary>
    private void OnNicknameLoaded(string value)
    {
        if (IsLocalPlayer == false)
            return;

        NetworkNickname.Value = value;

        Logger.Log($"{_logStart} [{nameof(OnNicknameLoaded)}] NetworkNickname: {NetworkNickname.Value}");

        if (!Data.ColorsSub.Unlocked)
            return;

        if (Auth.ExistsAndInitialized)
        {
            UserAttribute tagAttribute = UserAttributes.Instance.GetAttribute("Tag", out _);
            UserAttribute nickColorAttribute = UserAttributes.Instance.GetAttribute("Nickname_Color", out _);
            UserAttribute tagColorAttribute = UserAttributes.Instance.GetAttribute("Tag_Color", out _);

            //Name tag
            if (tagAttribute != null)
            {
                NetworkTag.Value = tagAttribute.value;
            }

            //NickColor
            if (nickColorAttribute != null)
            {
                if (ColorUtility.TryParseHtmlString(nickColorAttribute.value, out Color color))
                    NetworkNicknameColor.Value = new Vector3(color.r, color.g, color.b);
            }

            //TagColor
            if (tagColorAttribute != null)
            {
                if (ColorUtility.TryParseHtmlString(tagColorAttribute.value, out Color color))
                    NetworkTagColor.Value = new Vector3(color.r, color.g, color.b);
            }
        }
    }

    /// <summary>
    /// The owner publishes its height. On the server only the first change from 0 is accepted.
    /// </summary>
    private void UpdateHeight(float value)
    {
        if (IsLocalPlayer == false)
            return;

        NetworkHeight.Value = value;

        Logger.Log($"{_logStart} [{nameof(UpdateHeight)}] NetworkHeight: {NetworkHeight.Value}");
    }

    private void OnKDOChanged()
    {
        NetworkKDO.Value = Data.StatusBar.KDO;

        UpdateScore();
    }

    private void OnKillstreakScoreChanged()
    {
        UpdateScore();
    }

    /// <summary>
    /// Score is XP per kill times KDO.x, plus XP per objective times KDO.z, plus the killstreak
    /// total. For example, KDO (3,1,2) with 100 per kill, 50 per objective and a killstreak of 40
    /// gives 300 + 100 + 40 = 440.
    /// </summary>
    private void UpdateScore()
    {
        int simpleScorePoints = (Data.StatusBar.KDO.x * Data.LevelsInfo.XPPerKill) + (Data.StatusBar.KDO.z * Data.LevelsInfo.XPPerObjective);
        int killstreakScorePoints = Data.Killstreak.TotalScore;

        NetworkScore.Value = simpleScorePoints + killstreakScorePoints;
    }

    /// <summary>
    /// Sets only the local flag; server actions check moderator status through IfModDo.
    /// </summary>
    void BecomeModerator()
    {
        _moderator = true;
        Logger.Log(_logStart + " Moderator = true!");
    }
    #endregion

    #region Checking for cheating

    /// <summary>
    /// Any change from a nonzero height kicks the player. For example, 0 to 1.7 is accepted, but
    /// 1.7 to 1.8 kicks.
    /// </summary>
    private void OnNetworkHeightChanged(float prevValue, float curValue)
    {
        if (!Utils.IsServer)
            return;

        if (prevValue != 0)
        {
            Logger.Log(string.Format("{0} Previous height: {1}; Not default!", _logStart, prevValue));
            Kick(KickSource.Cheating);
        }
    }

    /// <summary>
    /// On the server, a change arriving after a non-empty id was seen kicks the player. Clients
    /// show the first six characters of the id.
    /// </summary>
    private void OnNetworkXsollaIDChanged(FixedString64Bytes prevValue, FixedString64Bytes curValue)
    {
        if (Utils.IsServer)
        {
            if (xsollaIdSetupFinished)
            {
                Logger.Log($"{_logStart} XsollaId setup was finished! XsollaID: {NetworkXsollaID.Value}");
                Kick(KickSource.Cheating);
                return;
            }
        }
        else
        {
            Logger.Log($"{_logStart} LoggedIn: {LoggedIn}");
            Data.XsollaIdView.gameObject.SetActive(true);

            string bareId = curValue.ToString();
            if (!string.IsNullOrEmpty(bareId))
                bareId = bareId[..6];
            Data.XsollaIdView.text = bareId;
        }

        // Set on both sides once the id is non-empty, so the first real value passes and later
        // ones count as changes.
        if (!string.IsNullOrEmpty(NetworkXsollaID.Value.ToString()))
            xsollaIdSetupFinished = true;

        Logger.Log($"{_logStart} NetworkXsollaID changed to {curValue}");
    }

    /// <summary>
    /// Same once-only rule as the Xsolla id, but with no client display.
    /// </summary>
    private void OnNetworkUGSIDChanged(FixedString32Bytes prevValue, FixedString32Bytes curValue)
    {
        if (Utils.IsServer && ugsIdSetupFinished)
        {
            Logger.Log($"{_logStart} UGS Id setup was finished! UGS Id: {NetworkUGSID.Value}");
            Kick(KickSource.Cheating);
            return;
        }

        if (!string.IsNullOrEmpty(NetworkUGSID.Value.ToString()))
            ugsIdSetupFinished = true;

        Logger.Log($"{_logStart} NetworkUGSID changed to {curValue}");
    }

    /// <summary>
    /// The server kicks on a nickname change after a non-empty one was set; clients update the name
    /// text.
    /// </summary>
    private void OnNetworkNicknameChanged(FixedString32Bytes prevValue, FixedString32Bytes curValue)
    {
        if (Utils.IsServer)
        {
            if (nickSetupFinished)
            {
                Logger.Log(_logStart + $" Nick setup was already finished! Nickname: {NetworkNickname.Value}");
                Kick(KickSource.Cheating);
                return;
            }
        }
        else
        {
            Data.Nickname.text = curValue.ToString();
        }

        if (!string.IsNullOrEmpty(NetworkNickname.Value.ToString()))
            nickSetupFinished = true;

        Logger.Log(string.Format("{0} {1} changed to {2}", _logStart, nameof(NetworkNickname), curValue));
    }

    /// <summary>
    /// Client-only display of the tag; the server does not check it.
    /// </summary>
    private void OnNetworkTagChanged(FixedString32Bytes prevValue, FixedString32Bytes curValue)
    {
        if (Utils.IsServer)
            return;

        Data.Tag.text = curValue.ToString();

        Logger.Log(string.Format("{0} {1} changed to {2}", _logStart, nameof(NetworkTag), curValue));
    }

    /// <summary>
    /// An all-zero vector is treated as no color, so the text keeps its current color; otherwise
    /// the RGB is applied with full alpha.
    /// </summary>
    private void OnNetworkNicknameColorChanged(Vector3 prevValue, Vector3 curValue)
    {
        if (Utils.IsServer)
            return;

        if (curValue == default)
            return;

        Color color = new Color
        {
            r = curValue.x,
            g = curValue.y,
            b = curValue.z,
            a = 1f,
        };
        Data.Nickname.color = color;

        Logger.Log(string.Format("{0} {1} changed to {2}", _logStart, nameof(NetworkNicknameColor), curValue));
    }

    private void OnNetworkTagColorChanged(Vector3 prevValue, Vector3 curValue)
    {
        if (Utils.IsServer)
            return;

        if (curValue == default)
            return;

        Color color = new Color
        {
            r = curValue.x,
            g = curValue.y,
            b = curValue.z,
            a = 1f,
        };
        Data.Tag.color = color;

        Logger.Log(string.Format("{0} {1} changed to {2}", _logStart, nameof(NetworkTagColor), curValue));
    }

    /// <summary>
    /// Runs on clients, both on change and once at spawn.
    /// </summary>
    private void OnNetworkReadyToPlayChanged(bool prevValue, bool curValue)
    {
        Logger.Log(string.Format("{0} {1} changed to {2}!", _logStart, nameof(NetworkReadyToPlay), curValue));

        Data.ReadyIcon.SetActive(curValue);
    }

    /// <summary>
    /// Maps the rating to a rank and colors the rank view with it.
    /// </summary>
    private void OnNetworkRatingChanged(float prevValue, float curValue)
    {
        Color color = Data.RatingInfo.GetRankForRating(curValue).Color;
        Data.RankView.color = color;
    }

    private void OnNetworkLevelChanged(int prevValue, int curValue)
    {
        Data.LevelView.text = curValue.ToString();
    }

    private void OnNetworkSocialRatingChanged(int prevValue, int curValue)
    {
        Data.SocialRatingView.sprite = Data.SocialRatingInfo.GetRankForRating(curValue).Sprite;
    }

    /// <summary>
    /// Client-only team icon logic, relative to the local player. When both are red, the red icon
    /// shows; when both are not red, the blue icon shows; a mixed pair hides both. A local player
    /// with no team skips all of this. Every registered player's icon is then refreshed.
    /// </summary>
    private void OnNetworkTeamChanged(TeamName prevValue, TeamName curValue)
    {
        Logger.Log(string.Format("{0} {1} changed to {2}!", _logStart, nameof(NetworkTeam), curValue));

        if (PlayerUtils.LocalPlayer == null)
            return;

        if (!PlayerUtils.LocalPlayer.InTeam)
            return;

        bool teamIsRed = curValue == TeamName.Red;
        bool localIsRed = PlayerUtils.LocalPlayer.TeamName == TeamName.Red;

        if(localIsRed && teamIsRed)
        {
            Data.RedTeamIcon.SetActive(true);
        }
        else if(!localIsRed && !teamIsRed)
        {
            Data.BlueTeamIcon.SetActive(true);
        }
        else
        {
            Data.RedTeamIcon.SetActive(false);
            Data.BlueTeamIcon.SetActive(false);
        }

        Logger.Log(_logStart + " OnNetworkTeamChanged; " +
            string.Format("teamIsRed: {0}; localIsRed: {1}", teamIsRed, localIsRed));

        SyncTeamIcons();
    }

    /// <summary>
    /// Marks each registered player friendly when their team equals the local player's team.
    /// </summary>
    void SyncTeamIcons()
    {
        TeamName localTeam = PlayerUtils.LocalPlayer.TeamName;
        bool localIsRed = localTeam == TeamName.Red;

        Logger.Log(_logStart + $" SyncTeamIcons; local team: {localTeam}");

        //Going through players
        for(int i = 0; i < PlayersRegistry.Count; i++)
        {
            Player player = (Player)PlayersRegistry.Players[i];
            Logger.Log(_logStart + $" Player {player.OwnerClientId} team is {player.TeamName}");

            bool isFriendly = localTeam == player.TeamName;

            player.UpdateTeamIcon(isFriendly, localIsRed);
        }
    }
    #endregion

    #region Admin menu

    /// <summary>
    /// Server-only and only for logged-in accounts. It asks for this player's Moderator attribute
    /// and runs onSuccess later, when the answer is "True".
    /// </summary>
    public void IfModDo(Action onSuccess)
    {
        if (Utils.IsNotServer)
            return;

        if (!LoggedIn)
            return;

        XsollaServer.GetUserAttribute(NetworkXsollaID.Value.ToString(), "Moderator", true, (string state) =>
        {
            if (state == true.ToString())
            {
                onSuccess?.Invoke();
            }
        });
    }
    #endregion

    #region Ban

    /// <summary>
    /// Server-only. It holds _kicking for 5 seconds; the timer checks this != null because the
    /// object may be destroyed by then. The owner's client is told why, and PlayerKicked is raised.
    /// </summary>
    public void Kick(KickSource kickSource)
    {
        if (Utils.IsNotServer)
            return;

        _kicking = true;
        Utils.WaitAndPerform(5, () =>
        {
            if(this != null)
                _kicking = false;
        }, false);

        ClientRpcParams clientRpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = _rpcOwnerClientId } };

        if (Utils.HasClients)
            KickClientRpc(kickSource, clientRpcParams);

        PlayerKicked?.Invoke(this);
    }
    #endregion

    #region Team buttons

    public void TeamButtonPress(TeamName team)
    {
        TeamButtonPressServerRpc(team);
    }
    #endregion

    #region Immortal

    /// <summary>
    /// Handle to the pending timer that ends immortality, so that a new BecomeImmortal restarts the
    /// 20 seconds instead of stacking timers.
    /// </summary>
    Coroutine _immortalDisableRoutine;

    public void BecomeImmortal()
    {
        _immortal = true;

        if (_immortalDisableRoutine != null)
            Utils.StopCoroutine(_immortalDisableRoutine);

        _immortalDisableRoutine = Utils.WaitAndPerform(20f, () => { BecomeMortal(); });
    }

    public void BecomeMortal()
    {
        if (_immortalDisableRoutine != null)
            Utils.StopCoroutine(_immortalDisableRoutine);

        _immortal = false;
    }
    #endregion

    #region Initialization methods

    /// <summary>
    /// Looks the interactor up only if none is cached yet; if none is found, the field stays null.
    /// </summary>
    public void InitClientServerInteractor()
    {
        if (_csInteractor != null)
            return;

        if (ObjectsRegistry.TryGetObjectOfType(typeof(ClientServerInteractor), out MonoBehaviour csInteractor))
        {
            _csInteractor = (ClientServerInteractor)csInteractor;
        }
    }

    /// <summary>
    /// Local-only; publishes the user id held by ClientMasterInteractor.
    /// </summary>
    void UpdateMstUserID()
    {
        if (!IsLocalPlayer)
            return;

        NetworkMstUserID.Value = ClientMasterInteractor.Instance.MstUserID;
    }

    /// <summary>
    /// Publishes the account id and whether it is anonymous; together they make up LoggedIn.
    /// </summary>
    void UpdateXsollaID()
    {
        if (!IsLocalOrOffline)
            return;

        if (!Auth.ExistsAndLoggedIn)
            return;

        NetworkXsollaID.Value = Auth.Instance.UserInfo.id;
        NetworkAnonymous.Value = Auth.Instance.UserInfo.is_anonymous == true;
    }

    /// <summary>
    /// Publishes the authentication player id once signed in; the server accepts only the first
    /// non-empty value.
    /// </summary>
    void UpdateUGSID()
    {
        if (!IsLocalOrOffline)
            return;

        if (!UGSAuth.ExistsAndSignedIn)
            return;

        NetworkUGSID.Value = AuthenticationService.Instance.PlayerId;
    }

    /// <summary>
    /// Publishes level, rating and social rating, which drive the level text, rank color and social
    /// rating icon on other clients.
    /// </summary>
    void UpdateRatingInfo()
    {
        if (!IsLocalOrOffline)
            return;

        if (!Auth.ExistsAndLoggedIn)
            return;

        NetworkLevel.Value = Data.LevelsInfo.GetCurrentLevel();
        NetworkRating.Value = Data.RatingInfo.GetCurrentRating();
        NetworkSocialRating.Value = Data.SocialRatingInfo.GetCurrentRating();
    }

    /// <summary>
    /// A saver is created only for logged-in, non-anonymous accounts outside private or custom
    /// games; otherwise SaveStats does nothing.
    /// </summary>
    public void InitStatsSaver()
    {
        if (!Auth.ExistsAndLoggedIn)
            return;

        if (Auth.Instance.UserInfo.is_anonymous == true)
            return;

        if (ClientMasterInteractor.Instance.ConnectedToPrivateOrCustom)
            return;

        _statsSaver = new StatsSaver(Player);
    }

    /// <summary>
    /// Saves stats and adds the KDO.x value to the Top_Kills leaderboard.
    /// </summary>
    public void SaveStats()
    {
        if (_statsSaver == null)
            return;

        //Saving stats
        _statsSaver.Save();

        //Leaderboards
        PlayerLeaderboards.Instance.AddScore("Top_Kills", NetworkKDO.Value.x);
    }

    /// <summary>
    /// Server-only; stores the target start position that OnMovedToStartServerRpc checks later.
    /// </summary>
    public void InitStartPos(Vector3 startPos)
    {
        if (!Utils.IsServer)
            return;

        _targetStartPos = startPos;
        Logger.Log($"{_logStart} [{nameof(InitStartPos)}]; StartPos: {startPos}");
    }

    /// <summary>
    /// Clears PreparationFinished first, so a restart cannot count the previous round's finish. It
    /// then stores the target and starts the owner's local routine.
    /// </summary>
    public void StartPreparation(Vector3 startPos)
    {
        if (!Utils.IsServer)
            return;

        Logger.Log($"{_logStart} in [StartPreparation]; StartPos: {startPos}");

        //Fix faster perparation setup on restart level
        UpdatePreparationFinishedState(false);

        _targetStartPos = startPos;

        ClientRpcParams clientRpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = _rpcOwnerClientId } };

        if (Utils.HasClients)
            StartPreparationClientRpc(startPos, clientRpcParams);
    }

    [ClientRpc]
    void StartPreparationClientRpc(Vector3 startPos, ClientRpcParams clientRpcParams = default)
    {
        if (Utils.IsClient)
        {
            StartCoroutine(PreparationRoutineLocal(startPos));
        }
    }

    /// <summary>
    /// Closes the blink and shows game info, waits for the blink to finish, then revives and
    /// freezes the local rig. It moves the rig to the start two frames later and reports to the
    /// server one second after that.
    /// </summary>
    IEnumerator PreparationRoutineLocal(Vector3 startPos)
    {
        Logger.Log(_logStart + " <color=yellow>Local preparation started!</color>");

        //Update blink
        Player.UpdateBlink(false);

        //Getting hud visible
        Player.UpdateGameInfoVisibility(true);

        //Waiting for blink to fully fade
        yield return Utils.WaitForSeconds(Data.blink.Duration);

        //Revive player
        Player.Revive(true, true, 0f);

        //Full freeze
        Player.Freeze();

        //Waiting for headset height to update
        yield return null;
        // Two frames pass so that the headset height settles before the move.
        yield return null;

        //Move to start pos
        Player.MoveToPoint(startPos, transform.rotation, true);

        //Send command that move to start is finished
        yield return Utils.WaitForSeconds(1f);
        OnMovedToStartServerRpc();
    }

    /// <summary>
    /// Fully revives the player for other clients and spawns marker and pods. After half a second
    /// it checks horizontal distance from the target: from (0,0,0) to (0.2,1.5,0.2), y is ignored,
    /// giving about 0.28, which is above 0.25, so the move is sent again. It then tells the owner
    /// to finish.
    /// </summary>
    [ServerRpc]
    void OnMovedToStartServerRpc()
    {
        Logger.Log(_logStart + " [OnMovedToStartServerRpc] ReviveNonLocal + SpawnPods");

        //Resetting hit count and revive visible player
        ReviveNonLocal(OwnerClientId, true, true, 0f);

        //Spawn marker
        SpawnMarker(Data.MarkerSocket.transform.position);

        //Spawn pods
        SpawnPods();

        ClientRpcParams clientRpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = _rpcOwnerClientId } };

        //In debug mode all players spawn with different colliders, so we should correct start pos of the clients without colliders few moments after their spawn in debug mode
        Utils.WaitAndPerform(0.5f, () =>
        {
            Logger.Log(_logStart + " Checking if player is at start pos!");
            Vector3 diff = _targetStartPos - transform.position;
            diff.y = 0;

            Logger.Log($"{_logStart} Cur pos: {transform.position}; Start pos: {_targetStartPos}; Distance: {diff.magnitude}");
            if(diff.magnitude > 0.25f)
                if (Utils.HasClients)
                    MoveToPointClientRpc(_targetStartPos, true, clientRpcParams);
        });

        //Finishing preparation routine
        Utils.W1(() => { if (Utils.HasClients) FinishPreparationClientRpc(clientRpcParams); });
    }

    /// <summary>
    /// After one second, opens the blink, hides game info, unfreezes and tells the server, which
    /// then sets PreparationFinished.
    /// </summary>
    [ClientRpc]
    void FinishPreparationClientRpc(ClientRpcParams clientRpcParams = default)
    {
        Utils.WaitAndPerform(1f, () => 
        {
            Player.UpdateBlink(true);
            Player.UpdateGameInfoVisibility(false);
            Player.UnFreeze();

            //Notify server
            FinishPreparationServerRpc();

            Logger.Log(_logStart + " <color=yellow>Local preparation finished!</color>");
        });
    }

    [ServerRpc]
    void FinishPreparationServerRpc()
    {
        Logger.Log(_logStart + " Changing PreparationFinished to true!");

        //Update state for server
        UpdatePreparationFinishedState(true);
    }

    public void UpdatePreparationFinishedState(bool state)
    {
        PreparationFinished = state;
    }

    /// <summary>
    /// Makes SpawnDevCopyServerRpc act at most once per instance. That RPC spawns a copy of this
    /// player's object at the origin as the player object of client 0, not destroyed with the
    /// scene.
    /// </summary>
    bool _devCopySpawned;

    [ServerRpc]
    void SpawnDevCopyServerRpc()
    {
        if (_devCopySpawned)
            return;

        _devCopySpawned = true;

        Logger.Log($"{_logStart} [{nameof(SpawnDevCopyServerRpc)}]");
        NetworkObject networkObject = Instantiate(NetworkObject, Vector3.zero, Quaternion.identity);
        networkObject.SpawnAsPlayerObject(0, false);
    }

    /// <summary>
    /// Server-only; tells the owner's client to revive and teleport to the given point.
    /// </summary>
    public void ReviveLocalAndTP(Vector3 point, TPType tpType)
    {
        if (!Utils.IsServer)
            return;

        ClientRpcParams clientRpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = _rpcOwnerClientId } };

        if (Utils.HasClients)
            ReviveLocalAndTPClientRpc(point, tpType, clientRpcParams);
    }

    /// <summary>
    /// Local-only; reports the end of a revive and teleport to the server.
    /// </summary>
    public void OnReviveAndTPFinished(TPType tpType)
    {
        if (!IsLocalPlayer)
            return;

        OnReviveAndTPFinishedServerRpc(tpType);
    }

    /// <summary>
    /// Server-only; changes the plug state of the owner's marker on the owner's client.
    /// </summary>
    public void ChangePlugState(bool state)
    {
        if (!Utils.IsServer)
            return;

        ClientRpcParams clientRpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = _rpcOwnerClientId } };

        if (Utils.HasClients)
            ChangePlugStateClientRpc(state, clientRpcParams);
    }

    [ClientRpc]
    void ChangePlugStateClientRpc(bool state, ClientRpcParams rpcParams = default)
    {
        if (!Utils.IsClient)
            return;

        if (!IsLocalPlayer)
            return;

        Player.Marker.ChangePlugState(state);
    }

    public void SaveLastMatchInfo(float ratingDiff)
    {
        if (!Utils.IsServer)
            return;

        ClientRpcParams clientRpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = _rpcOwnerClientId } };

        if (Utils.HasClients)
            SaveLastMatchInfoClientRpc(ratingDiff, clientRpcParams);
    }

    /// <summary>
    /// Stores the match in PlayerPrefs keys numbered 1 to RecentMatchesToSave. The first missing
    /// key takes the entry. When all exist, each entry shifts up one slot, dropping the last, and
    /// slot 1 takes the new one. With 3 slots all full, 2 moves to 3 and 1 to 2, and "5|2|1;12.5"
    /// goes into slot 1.
    /// </summary>
    [ClientRpc]
    void SaveLastMatchInfoClientRpc(float ratingDiff, ClientRpcParams rpcParams = default)
    {
        if (!Utils.IsClient)
            return;

        if (!IsLocalPlayer)
            return;

        string lastMatchInfo = "", currentPrefsKey;
        bool needShifting = true;
        int emptyPlaceIndex = -1;

        for(int i = 1; i <= Data.RatingInfo.RecentMatchesToSave; i++)
        {
            if(!PlayerPrefs.HasKey("Last Match Info " + i))
            {
                needShifting = false;
                emptyPlaceIndex = i;
                break;
            }
        }

        if(needShifting)
        {
            for(int i = Data.RatingInfo.RecentMatchesToSave; i >= 2; i--)
            {
                lastMatchInfo = PlayerPrefs.GetString("Last Match Info " + (i - 1));
                PlayerPrefs.SetString("Last Match Info " + i, lastMatchInfo);
            }

            emptyPlaceIndex = 1;
        }

        //Arranging new match info
        Vector3Int pkdo = PlayerUtils.LocalPlayer.KDO;
        lastMatchInfo = $"{pkdo.x}|{pkdo.y}|{pkdo.z};{ratingDiff}";

        currentPrefsKey = "Last Match Info " + emptyPlaceIndex;
        PlayerPrefs.SetString(currentPrefsKey, lastMatchInfo);

        Logger.Log(string.Format("{0} Saved Last Match Info {1}: {2}", _logStart, emptyPlaceIndex, lastMatchInfo));
    }

    /// <summary>
    /// Local-only. It caches the interactor, marks the player ready and the mode started, and then
    /// tells the server.
    /// </summary>
    public void OnMidGameJoinInitFinished(ClientServerInteractor csi)
    {
        if (!IsLocalPlayer)
            return;

        _csInteractor = csi;

        _readyAfterMidGameJoin = true;
        Data.MidGameJoinInitFinished.Raise(true);

        OnModeStarted();

        MidGameJoinInitFinishedServerRpc();
    }

    /// <summary>
    /// In Immediate mode, two frames later the server picks a team, spawns a marker and revives and
    /// teleports the player to the start; in every mode it marks the player ready.
    /// </summary>
    [ServerRpc]
    void MidGameJoinInitFinishedServerRpc()
    {
        if (_game.GameMode.ModeInfo.MidGameJoinMode == MidGameJoinModes.Immediate)
        {
            Utils.W2Frames(() =>
            {
                Team team = _game.GameMode.TeamDistributor.FindTeamFor(Player);

                SpawnMarker(Data.MarkerSocket.transform.position);
                team.ReviveLocalAndTP(Player, TPType.Start);
            });
        }

        _readyAfterMidGameJoin = true;
    }

    /// <summary>
    /// A skin change on the server spawns a marker, but SpawnMarker does nothing while the player
    /// already has one.
    /// </summary>
    private void OnNetworkMarkerSkinChanged(FixedString32Bytes prev, FixedString32Bytes cur)
    {
        if (!IsServer)
            return;

        SpawnMarker(Data.MarkerSocket.transform.position);
    }

    /// <summary>
    /// A pod skin change spawns pods, still subject to the active pod limit.
    /// </summary>
    private void OnNetworkPodSkinChanged(FixedString32Bytes prev, FixedString32Bytes cur)
    {
        if (!IsServer)
            return;

        SpawnPods();
    }

    /// <summary>
    /// Server-only. With a threshold of 3, the third team kill kicks the player, and since the
    /// count is never reset, every later team kill kicks again.
    /// </summary>
    public void AddTeamKill()
    {
        if (!IsServer)
            return;

        _teamKills++;

        Logger.Log(string.Format("{0} Team kills changed to {1}", _logStart, _teamKills));

        if(_teamKills >= Data.TeamKillsThreshold)
        {
            Kick(KickSource.TeamKills);
        }
    }

    /// <summary>
    /// Sets the pod belt capacity on the server copy.
    /// </summary>
    [ServerRpc]
    public void UpdatePodsCapacityServerRpc(int capacity)
    {
        Data.PodBelt.UpdateCapacity(capacity);
    }

    public void PickupSpawnRequest()
    {
        Data.PickupSpawner.SpawnRequest();
    }

    public void OnModeStarted()
    {
        _modeStarted = true;
    }

    /// <summary>
    /// The server relays the requested time scale to all clients.
    /// </summary>
    [ServerRpc]
    public void TimeScaleChangeRequestServerRpc(ulong requesterId, float timeScale)
    {
        if (!Utils.IsServer)
            return;

        Logger.Log(string.Format("{0} requested to change time scale to {1}", _logStart, timeScale));

        if (Utils.HasClients)
            ChangeTimeScaleClientRpc(requesterId, timeScale);
    }

    /// <summary>
    /// Applied only on clients other than the requester and only in private or custom games;
    /// OnNetworkDespawn sets it back to 1.
    /// </summary>
    [ClientRpc]
    void ChangeTimeScaleClientRpc(ulong requesterId, float timeScale)
    {
        if (!Utils.IsClient)
            return;

        if (Utils.LocalPlayerId == requesterId)
            return;

        if (!ClientMasterInteractor.Instance.ConnectedToPrivateOrCustom)
            return;

        Time.timeScale = timeScale;
    }

    /// <summary>
    /// Stores the new admin id that RoomAdmin compares with, then signals the change.
    /// </summary>
    void OnRoomAdminChanged(ulong oldValue, ulong curValue)
    {
        _roomAdminId = curValue;

        Data.RoomAdminChanged.Raise(true);
    }

    /// <summary>
    /// Server-only; sends the XP and coin rewards to the owner's client only.
    /// </summary>
    public void ShowGameReward(int xpReward, int coinsReward)
    {
        if (Utils.IsNotServer)
            return;

        //Constructing client ids to send info
        ClientRpcParams clientRpcParams = new ClientRpcParams { Send = new ClientRpcSendParams { TargetClientIds = _rpcOwnerClientId } };

        if (Utils.HasClients)
            ShowGameRewardClientRpc(xpReward, coinsReward, clientRpcParams);
    }

    [ClientRpc]
    void ShowGameRewardClientRpc(int xpReward, int coinsReward, ClientRpcParams rpcParams = default)
    {
        // The reward view is shown only on the local or offline instance.
        if (!IsLocalOrOffline)
            return;

        Logger.Log(_logStart + " Game Reward provided!");

        //Showing info for local player
        Data.GameRewardsView.Show(xpReward, coinsReward);
    }
    #endregion
}
