/*
 * Drives one player rig, either the local, offline or a remote networked copy. Many getters read
 * the NetworkPlayer's replicated values when Utils.IsOnline and local fields otherwise. Start
 * loads saved settings, then scales the model to the player's height and hides the local body from
 * its own camera. In development builds, Update handles keyboard debug shortcuts. Kill disables
 * hands and input, then schedules DeathTeleport, which sends the local player to a team rest area
 * (reviving them) or to the death plane through MoveToPoint. MoveToPoint can finish with Recenter.
 * Marker and pods are spawned, taken and forced into sockets through the XR interaction manager.
 */
using NaughtyAttributes;
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.XR;
using UnityEngine.XR.Interaction.Toolkit;

public class Player : MonoBehaviour, IPerkable, IPlayer
{    
    #region Vars
    /// <summary>
    /// Prefix put in front of every log message this class writes with it.
    /// </summary>
    private const string _logStart = "[Player]";

    [Header("Player Parameters")]
    public float playerHeight;
    public float clampedPlayerHeight;

    /// <summary>
    /// Bounds for clampedPlayerHeight; MinMaxModelSize below bounds the height used to scale the
    /// model.
    /// </summary>
    [MinMaxSlider(1, 5)]
    public Vector2 MinMaxPlayerHeight;

    [MinMaxSlider(1, 5)]
    public Vector2 MinMaxModelSize;

    /// <summary>
    /// useHeadDirection, useAmbiInput and leftHandDominant are overwritten by LoadSettings only
    /// when a saved value exists; useAltSprint is always forced to true there.
    /// </summary>
    public bool useHeadDirection;
    public bool useAmbiInput, leftHandDominant;
    public bool useAimSprint, useAltSprint, useAltJump;

    /// <summary>
    /// InputActive is true only while this is true and freeze is false, so Freeze/UnFreeze and
    /// ChangeInputState switch input independently of each other.
    /// </summary>
    public bool inputActive = true;
    public bool freeze;
    /// <summary>
    /// Set after the death delay in Kill and cleared when a death teleport or Revive completes.
    /// </summary>
    public bool deadState;

    public bool usePlayerPrefs = true;

    /// <summary>
    /// Given to both hand interactors on death; aliveInteractionMask holds the right hand's layers
    /// captured at setup and is restored on Revive.
    /// </summary>
    public InteractionLayerMask deathInteractionMask;

    /// <summary>
    /// Read by the TeamName getter only when offline; online the team comes from NetworkPlayer.
    /// </summary>
    private TeamName teamName;
    private InteractionLayerMask aliveInteractionMask;

    public PlayerData Data;

    /// <summary>
    /// height / heightCoefDenominator, recomputed in SetPlayerHeightCoef.
    /// </summary>
    private float playerModelHeightCoef;

    /// <summary>
    /// True while a hand selects an object on the "Marker" layer (HandEnter/HandExit).
    /// </summary>
    private bool armed;
    /// <summary>
    /// Local alive flag; the Alive getter uses it only offline and reads Network.Alive when online.
    /// </summary>
    private bool alive = true;

    /// <summary>
    /// The single marker of this player; SpawnMarker returns it instead of creating another while
    /// it is set.
    /// </summary>
    private Paintball_Marker marker;
    private RigidbodyConstraints startRBConstraints;
    private string nickname;

    private bool inTransition;

    /// <summary>
    /// If the marker gets at least this far from the player, TrySnapMarker moves it back to the
    /// marker socket.
    /// </summary>
    public float markerSnapDistance;
    /// <summary>
    /// Divisor that turns a height into model scale; with 1.8, a 1.8 height gives scale 1.
    /// </summary>
    public float heightCoefDenominator;

    public event UnityAction<Paintball_Marker> MarkerSpawned;
    public event UnityAction<Player> Killed;
    public event UnityAction<Player> Revived;
    public event UnityAction ModelScaleChanged;
    public event UnityAction<string> NicknameLoaded;
    public event UnityAction<float> HeightLoaded;
    public event UnityAction PlayerVisibilityChanged;

    /// <summary>
    /// lastPos, calculatedSpeed and walkDir are computed in FixedUpdate, skipped for the local
    /// player, to estimate remote movement.
    /// </summary>
    private Vector3 lastPos;
    private float calculatedSpeed;
    private Vector3 walkDir;
    private bool inLayoutEditor;

    /// <summary>
    /// Layers that UpdatePlayerVisibility assigns to body meshes: hidden, seen as the local player,
    /// or seen as another player.
    /// </summary>
    [Layer]
    public int
        invisibleLayer;

    [Layer]
    public int
        visibleLocalLayer,
        visibleOthersLayer;

    // Delegating secondary fields
    #region Getters
    public NetworkPlayer Network => Data.NetworkPlayer;
    public PlayerMover Mover => Data.Mover;
    public PlayerAnimator PlayerAnimator => Data.PlayerAnimator;
    public bool InTeam => Network.InTeam;
    /// <summary>
    /// Online values come from network variables; offline, TeamName and Nickname use local fields.
    /// </summary>
    public TeamName TeamName => Utils.IsOnline ? Network.TeamName : teamName;
    public string Nickname => Utils.IsOnline ? Network.NetworkNickname.Value.ToString() : nickname;
    /// <summary>
    /// Offline there are no network stats, so KDO is (0,0,0) and Score is 0.
    /// </summary>
    public Vector3Int KDO => Utils.IsOnline ? Network.NetworkKDO.Value : default;
    public int Score => Utils.IsOnline ? Network.NetworkScore.Value : 0;
    public Blink Blink => Data.blink;
    public bool Armed => armed;
    public Camera Camera => Data.camera;
    public bool InputActive => inputActive && !freeze;
    public bool DeadState => deadState;
    public bool IsLocalPlayer => Network.IsLocalPlayer;
    /// <summary>
    /// IsOffline is checked first, so the Network property is not read when offline.
    /// </summary>
    public bool IsLocalOrOffline => Utils.IsOffline || Network.IsLocalPlayer;
    public bool IsOwner => Network.IsOwner;
    public bool IsServer => Utils.IsServer;
    public bool IsClient => Utils.IsClient;
    public ulong OwnerClientId => Network.OwnerClientId;
    public ulong Id => Network.OwnerClientId;
    public Paintball_Marker Marker => marker;
    /// <summary>
    /// Each branch is tied to one mode: online uses the replicated flag, offline the local alive
    /// field.
    /// </summary>
    public bool Alive => (Utils.IsOnline && Network.Alive) || (Utils.IsOffline && alive);
    /// <summary>
    /// Offline a player always counts as alive in the round.
    /// </summary>
    public bool AliveInRound => (Utils.IsOnline && Network.AliveInRound) || (Utils.IsOffline);
    public bool InTransition => inTransition;
    public float CalculatedSpeed => calculatedSpeed;
    public Vector3 WalkDir => walkDir;
    public bool InLayoutEditor => inLayoutEditor;
    #endregion
    #endregion

    /// <summary>
    /// Settings load before the height setup below, so SetPlayerHeightCoef and SetDeltaDistances
    /// use the saved playerHeight instead of the inspector value.
    /// </summary>
    void Start()
    {
        if (usePlayerPrefs)
        {
            if (IsLocalPlayer || !Utils.IsOnline)
                LoadSettings();
        }

        InitialParametersSetup();

        if (IsLocalPlayer || Utils.IsOffline)
        {
            // Makes body meshes visible on the local layer and removes that layer from this
            // camera, so the local player does not see their own body.
            UpdatePlayerVisibility(true, true, true);
            SubForEvents();
            SetPlayerHeightCoef(playerHeight);
            Data.Mover.SetDeltaDistances(playerHeight);
            // Raised after scaling, so listeners read the new model size.
            ModelScaleChanged?.Invoke();
        }
    }

    /// <summary>
    /// Removes the scene-change handler added in SubForEvents when the player is local or offline.
    /// </summary>
    private void OnDestroy()
    {
        UnsubFromEvents();
    }

    private void SubForEvents()
    {
        SceneManager.activeSceneChanged += OnSceneChanged;
    }
    private void UnsubFromEvents()
    {
        SceneManager.activeSceneChanged -= OnSceneChanged;
    }

    private void OnSceneChanged(Scene previousScene, Scene changedScene)
    {
    }

    /// <summary>
    /// A server instance returns here and runs none of the per-frame client logic.
    /// </summary>
    void Update()
    {
        if (IsServer) return;
        if (IsLocalPlayer || Utils.IsOffline)
        {
            TrySnapMarker();
            if (Data.BuildInfo.DevelopmentBuild)
                ManualControl();
        }

        // While toggled on by ToggleTestMovement, the rigidbody velocity is overwritten each frame
        // with 10 units per second to the player's right.
        if (_testMovement)
        {
            Data.Rb.velocity = transform.right * 10;
        }
    }

    /// <summary>
    /// Estimates movement from position changes. A move of (0.2, 0.1, 0) over a 0.02 s step gives
    /// walkDir (10,0,0), with vertical motion dropped, and calculatedSpeed about 11.2, with it
    /// kept.
    /// </summary>
    void FixedUpdate()
    {
        if (IsLocalPlayer)
            return;

        Vector3 posDif = transform.position - lastPos;
        walkDir = new Vector3(posDif.x, 0, posDif.z) / Time.fixedDeltaTime;
        calculatedSpeed = posDif.magnitude / Time.fixedDeltaTime;
        lastPos = transform.position;
    }

    /// <summary>
    /// Returns the marker to its socket when it has been dropped or left at least
    /// markerSnapDistance away.
    /// </summary>
    private void TrySnapMarker()
    {
        if (marker == null)
            return;

        if (Vector3.Distance(transform.position, marker.transform.position) >= markerSnapDistance)
        {
            marker.transform.position = Data.MarkerSocket.SocketInteractor.transform.position;
        }
    }

    /// <summary>
    /// Returns 0.15, or 0 when the Mover reports moving and the rigidbody speed is above 1.
    /// </summary>
    private float CalculateEaseTime()
    {
        float easeTime = 0.15f;
        if (Mover.isMoving)
        {
            if (Data.Rb.velocity.magnitude > 1)
                easeTime = 0;
        }

        return easeTime;
    }

    /// <summary>
    /// Debug keys for development builds. The else-if chain handles at most one branch per frame,
    /// checked top to bottom. Alt+R and Alt+D are tested before plain R and Ctrl+D, so those
    /// combinations do not also reload or spawn a debug doll.
    /// </summary>
    private void ManualControl()
    {
        if (Keyboard.current != null)
        {
            if (Keyboard.current.mKey.wasReleasedThisFrame)
            {
                if (Utils.IsOnline)
                {
                    // Spawn point is at 0.4 height, one unit in front of the player; online the
                    // server spawns it.
                    Network.SpawnMarkerServerRpc(new Vector3(transform.position.x, 0.4f, transform.position.z) + transform.forward);
                }
                else
                {
                    SpawnMarker(Data.markerTemplate.gameObject, new Vector3(transform.position.x, 0.4f, transform.position.z) + transform.forward);
                }
            }
            else if (Keyboard.current.nKey.wasReleasedThisFrame)
            {
                if (Utils.IsOnline)
                {
                    Network.SpawnInventory(false, true);
                }
                else
                {
                    SpawnInventory(false, true);
                }
            }

            else if (Keyboard.current.leftShiftKey.isPressed && Keyboard.current.tKey.wasReleasedThisFrame && Utils.IsOnline)
            {
                Network.TriggerTransitionToModeLevel();
            }
            else if (!Keyboard.current.leftShiftKey.isPressed && Data.Mover.RightHandMap.FindAction("StartSession").WasPerformedThisFrame())
            {
                if (Utils.IsOnline)
                {
                    Network.TriggerTransitionToModeLevel();
                }
            }
            else if (Keyboard.current.bKey.wasReleasedThisFrame)
            {
                Data.blink.StartBlink(true);
                ShowGameInfo();
            }
            else if (Keyboard.current.lKey.wasReleasedThisFrame)
            {
                TogglePlayerVisibility();
            }
            else if (Keyboard.current.digit1Key.wasReleasedThisFrame)
            {
                TakeMarker();
            }
            else if (Keyboard.current.digit2Key.wasReleasedThisFrame)
            {
                TakePod();
            }
            else if (Keyboard.current.leftAltKey.isPressed && Keyboard.current.rKey.wasReleasedThisFrame)
            {
                Data.PlayersReadyNotifier.Show();
            }
            else if (Keyboard.current.leftAltKey.isPressed && Keyboard.current.dKey.wasReleasedThisFrame)
            {
                bool active = Data.debugView.gameObject.activeInHierarchy;
                Data.debugView.gameObject.SetActive(!active);
            }
            else if (Keyboard.current.leftAltKey.isPressed && Keyboard.current.eKey.wasReleasedThisFrame)
            {
                Application.Quit();
            }
            else if (Keyboard.current.rKey.wasReleasedThisFrame)
            {
                ReloadMarker();
            }
            else if (Keyboard.current.ctrlKey.isPressed && Keyboard.current.dKey.wasReleasedThisFrame)
            {
                if (Utils.IsOnline)
                {
                    Network.DebugDoll();
                }
            }
            else if (Keyboard.current.ctrlKey.isPressed && Keyboard.current.deleteKey.wasReleasedThisFrame)
            {
                PlayerPrefs.DeleteAll();
            }
            else if (Keyboard.current.pKey.wasReleasedThisFrame)
            {
                Debug.Break();
            }
            else if (Keyboard.current.kKey.wasReleasedThisFrame)
            {
                if (Keyboard.current.leftAltKey.isPressed)
                    return;

                // K toggles between Kill and Revive. Clearing deadState here only changes the
                // current value: Kill still sets it to true after its DeathDelay.
                if (alive)
                    Kill(true, true);
                else
                    Revive(true, true);

                ChangeDeadState(false);
            }
            else if (Keyboard.current.tabKey.wasReleasedThisFrame)
            {
                // Tab toggles the status bar by calling the interactor's select enter/exit
                // handlers with default arguments.
                if (Data.StatusBar.Hidden)
                {
                    Data.statusBarInteractor.OnSelectEntered(default);
                }
                else
                {
                    Data.statusBarInteractor.OnSelectExited(default);
                }
            }
            else if (Keyboard.current.backquoteKey.isPressed)
            {
                // With backquote held, H moves the player 10 units along world forward and V moves
                // them 5 units up, both without recentering.
                if (Keyboard.current.hKey.wasReleasedThisFrame)
                {
                    MoveToPoint(transform.position + Vector3.forward * 10, transform.rotation, false);
                }
                else if (Keyboard.current.vKey.wasReleasedThisFrame)
                {
                    MoveToPoint(transform.position + Vector3.up * 5, transform.rotation, false);
                }
            }
        }
    }

    /// <summary>
    /// Passes the current toggle as cullLocal and then flips it. The field starts false, so the
    /// first press adds the local body layer to the camera and the next press removes it.
    /// </summary>
    private void TogglePlayerVisibility()
    {
        UpdatePlayerVisibility(true, true, visibilityToggle);
        visibilityToggle = !visibilityToggle;
    }

    bool visibilityToggle;

    private bool _testMovement;

    private void ToggleTestMovement()
    {
        _testMovement = !_testMovement;
    }

    /// <summary>
    /// Puts the marker 0.1 in front of the right hand. PlaceMarkerAt clears isKinematic, so the
    /// lines below set it back to kinematic before the right hand is forced to select the marker
    /// and its state is reset.
    /// </summary>
    private void TakeMarker()
    {
        if (marker == null)
            return;

        var markerPos = Data.rightHandInteractor.transform.position;
        markerPos += Data.rightHandInteractor.transform.forward * 0.1f;
        PlaceMarkerAt(markerPos);

        marker.Rigidbody.isKinematic = true;
        marker.transform.localScale = Vector3.one;
        marker.Interactable.interactionManager.SelectEnter(Data.rightHandInteractor, marker.Interactable);
        marker.ResetState();
    }

    /// <summary>
    /// Needs at least one active pod and a belt socket that holds one. The first selected
    /// interactable of that socket is taken out, moved 0.1 in front of the right hand, and made
    /// kinematic after 0.1 s.
    /// </summary>
    private void TakePod()
    {
        if (Data.PodBelt.PodsActive < 1)
            return;

        var filledInteractor = Data.PodBelt.FindBusyInteractor();
        if (filledInteractor == null)
            return;

        var grabInteractable = (XRGrabInteractable) filledInteractor.interactablesSelected[0];
        filledInteractor.interactionManager.CancelInteractableSelection(grabInteractable);

        var podPos = Data.rightHandInteractor.transform.position;
        podPos += Data.rightHandInteractor.transform.forward * 0.1f;
        var pod = grabInteractable.GetComponent<Paintball_Pod>();
        var go = pod.gameObject;
        go.transform.position = podPos;

        Utils.WaitAndPerform(0.1f, () =>
        {
            pod.Rigidbody.isKinematic = true;
        });
    }

    private void ReloadMarker()
    {
        marker.Reload();
    }

    /// <summary>
    /// Remote copies and the local player both lose hand colliders and show visuals; only remote
    /// copies hide their external UI. For the local player, selections are cancelled, interaction
    /// layers switch to the death mask and input turns off. The dead-state steps run after
    /// Data.DeathDelay, or at once for a mid-game join. For every player, DeathTeleport is
    /// scheduled after the mode's DeathTPDelay (or 0).
    /// </summary>
    public void Kill(bool isLocalPlayer, bool useDeathTPDelay = true, bool midGameJoin = false)
    {
        ShowVisuals();

        if (Network.ModeStarted && ClientMasterInteractor.Instance.ModeInfo.UseDeathParticles)
            Data.DeathParticles.Play();

        Data.leftHandCollider.enabled = false;
        Data.rightHandCollider.enabled = false;

        if (!isLocalPlayer)
            Data.ExternalUI.SetActive(false);

        if (isLocalPlayer)
        {
            Data.cameraCollider.enabled = false;
            Data.MarkerSocketVisuals.SetActive(false);
            Data.PodBeltSocketVisuals.SetActive(false);

            alive = false;

            Data.leftHandInteractor.interactionManager.CancelInteractorSelection(Data.leftHandInteractor);
            Data.rightHandInteractor.interactionManager.CancelInteractorSelection(Data.rightHandInteractor);

            Data.leftHandInteractor.interactionLayers = deathInteractionMask;
            Data.rightHandInteractor.interactionLayers = deathInteractionMask;

            ChangeInputState(false);

            if (!midGameJoin)
            {
                Utils.WaitAndPerform(Data.DeathDelay, () =>
                {
                    // The callback runs later: it is skipped if the component or its Data was
                    // destroyed, or if the player was revived during the delay.
                    if (Data != null && this != null && !Alive)
                    {
                        // cullLocal false adds the local layer back to the camera, so the dead
                        // player sees their own body.
                        UpdatePlayerVisibility(true, true, false);
                        ChangeDeadState(true);
                        Killed?.Invoke(this);
                        Data.LocalPlayerDied.Raise();
                    }
                });
            }
            else
            {
                UpdatePlayerVisibility(true, true, false);
                ChangeDeadState(true);
                Killed?.Invoke(this);
                Data.LocalPlayerDied.Raise();
            }
        }

        Utils.WaitAndPerform(useDeathTPDelay ? ClientMasterInteractor.Instance.ModeInfo.DeathTPDelay : 0,
            () => DeathTeleport(midGameJoin));
    }

    /// <summary>
    /// Returns if the player was revived before the delay ran out, and checks again after the
    /// Utils.W2Frames deferral. Only the local player moves. With TPToPitOnDeath, and not a
    /// mid-game join, the first RestArea with the same TeamName is used: the player is revived,
    /// moved with recenter, and the network is told of a Rest teleport. If no area matches, the
    /// player is not moved. Without TPToPitOnDeath, or on a mid-game join, the player is sent to
    /// the DeathPlane without recentering or reviving.
    /// </summary>
    private void DeathTeleport(bool midGameJoin = false)
    {
        if (Network.Alive)
            return;

        Logger.Log($"{_logStart} [DeathTeleport]");
        HideVisuals();

        Utils.W2Frames(() =>
        {
            if (Network.Alive)
                return;

            if (Network.IsLocalPlayer)
            {
                Vector3 dst = Vector3.zero;

                if (ClientMasterInteractor.Instance.ModeInfo.TPToPitOnDeath && !midGameJoin)
                {
                    Logger.Log($"{_logStart} Tp to pit");

                    if (ObjectsRegistry.TryGetObjectsOfType(typeof(RestArea),
                            out IReadOnlyList<MonoBehaviour> restAreas))
                    {
                        Logger.Log($"{_logStart} Found rest areas");
                        for (int i = 0; i < restAreas.Count; i++)
                        {
                            if (TeamName == ((RestArea) restAreas[i]).TeamName)
                            {
                                Data.Rb.isKinematic = true;
                                dst = restAreas[i].transform.position;
                                Revive(true, true);
                                MoveToPoint(dst, transform.rotation, true, () =>
                                {
                                    deadState = false;
                                    Network.OnReviveAndTPFinished(TPType.Rest);
                                });
                                return;
                            }
                        }
                    }
                }
                else
                {
                    if (ObjectsRegistry.TryGetObjectOfType(typeof(DeathPlane), out MonoBehaviour dp))
                    {
                        Data.Rb.isKinematic = true;
                        dst = dp.transform.position;
                        MoveToPoint(dst, transform.rotation, false, () =>
                        {
                            deadState = false;
                        });
                    }
                }
            }
        });
    }

    /// <summary>
    /// Colliders, UI and visuals come back for any copy; visuals wait enablingDelay seconds when it
    /// is above 0. The local player also gets camera culling back (own body hidden), interactors
    /// and their alive layers restored, the rigidbody made non-kinematic and input turned on,
    /// delayed the same way.
    /// </summary>
    public void Revive(bool enableInput, bool isLocalPlayer, float enablingDelay = 0)
    {
        Data.ExternalUI.SetActive(true);
        Data.leftHandCollider.enabled = true;
        Data.rightHandCollider.enabled = true;
        if (enablingDelay > 0)
        {
            Utils.WaitAndPerform(enablingDelay, () =>
            {
                ShowVisuals();
            });
        }
        else
            ShowVisuals();

        if (!isLocalPlayer)
            return;

        UpdatePlayerVisibility(true, true, true);

        Data.cameraCollider.enabled = true;
        Data.MarkerSocketVisuals.SetActive(true);
        Data.PodBeltSocketVisuals.SetActive(true);

        Logger.Log($"{_logStart} Player {Network.OwnerClientId} revived! Hit count: {Network.NetworkHitCount.Value}");

        alive = true;

        Data.leftHandInteractor.enabled = true;
        Data.rightHandInteractor.enabled = true;

        Data.leftHandInteractor.interactionLayers = aliveInteractionMask;
        Data.rightHandInteractor.interactionLayers = aliveInteractionMask;

        ChangeDeadState(false);
        Data.Rb.isKinematic = false;

        if (enableInput)
        {
            if (enablingDelay > 0)
            {
                Utils.WaitAndPerform(enablingDelay, () =>
                {
                    ChangeInputState(true);
                });
            }
            else
                ChangeInputState(true);
        }

        Revived?.Invoke(this);
        Data.LocalPlayerRevived.Raise();

        Logger.Log($"{_logStart} After revive; Trackers pos: {Data.Trackers.transform.localPosition}");
    }

    /// <summary>
    /// Puts the tracker rig back under the player with zero offsets, then shifts it opposite to the
    /// camera's horizontal local offset, so the headset lines up over the player origin. A camera
    /// local position of (0.3, 1.7, -0.2) gives a tracker local position of (-0.3, 0, 0.2); height
    /// is left alone.
    /// </summary>
    [ContextMenu("Recenter")]
    public void Recenter()
    {
        Logger.Log($"{_logStart} Before recenter; Trackers pos: {Data.Trackers.transform.localPosition}");

        Data.Trackers.transform.SetParent(transform);
        Data.Trackers.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);
        Data.TrackersContainer.transform.SetLocalPositionAndRotation(Vector3.zero, Quaternion.identity);

        Vector3 localCamPos = Data.camera.transform.localPosition;
        localCamPos.y = 0;

        Logger.Log($"{_logStart} Cam local pos without y: {localCamPos}; Trackers pos: {Data.Trackers.transform.position}; Trackers local pos: {Data.Trackers.transform.localPosition}");

        Data.Trackers.transform.localPosition = -localCamPos;
        Logger.Log($"{_logStart} After recenter; Trackers pos: {Data.Trackers.transform.localPosition}");
    }

    #region States managment
    public void ShowVisuals()
    {
        Data.visuals.SetActive(true);
    }
    public void HideVisuals()
    {
        Data.visuals.SetActive(false);
    }
    public void ChangeDeadState(bool state)
    {
        deadState = state;
    }

    public void Freeze()
    {
        freeze = true;
        Logger.Log($"{_logStart} Update freeze to {freeze}");
    }
    public void UnFreeze()
    {
        freeze = false;
        Logger.Log($"{_logStart} Update freeze to {freeze}");
    }
    /// <summary>
    /// Does nothing when the state is unchanged. A non-kinematic rigidbody is stopped on every
    /// change.
    /// </summary>
    public void ChangeInputState(bool state)
    {
        if (inputActive == state)
            return;
        inputActive = state;

        if (!Data.Rb.isKinematic)
        {
            Data.Rb.velocity = Vector3.zero;
            Data.Rb.angularVelocity = Vector3.zero;
        }

        Logger.Log($"[Player] In ChangeInputState; InputActive: {inputActive}");
    }

    /// <summary>
    /// Runs before any Kill, so aliveInteractionMask is the right hand's initial layers that Revive
    /// restores.
    /// </summary>
    private void InitialParametersSetup()
    {
        if (IsLocalPlayer || Utils.IsOffline)
        {
            Data.debugView.gameObject.SetActive(Data.debugViewEnabled);
            aliveInteractionMask = Data.rightHandInteractor.interactionLayers;
        }

        startRBConstraints = Data.Rb.constraints;
    }

    #region Height
    /// <summary>
    /// With denominator 1.8 and MinMaxModelSize (1.5, 2): height 1.8 gives scale 1, and height 2.4
    /// is clamped to 2, giving about 1.11. playerModelHeightCoef uses the unclamped height.
    /// </summary>
    public void SetPlayerHeightCoef(float height)
    {
        playerModelHeightCoef = height / heightCoefDenominator;
        float scaleModifier = Mathf.Clamp(height, MinMaxModelSize.x, MinMaxModelSize.y) / heightCoefDenominator;
        Data.playerModel.transform.localScale = Vector3.one * scaleModifier;
        clampedPlayerHeight = Mathf.Clamp(height, MinMaxPlayerHeight.x, MinMaxPlayerHeight.y);
    }
    #endregion
    #endregion

    #region Settings
    /// <summary>
    /// Integer Random.Range excludes its upper bound, so names run from "Player 0" to "Player
    /// 1000".
    /// </summary>
    public static string GenerateRandomNickname()
    {
        return $"Player {UnityEngine.Random.Range(0, 1001)}";
    }

    /// <summary>
    /// Each value is replaced only when a saved one exists; a missing nickname gets a random one.
    /// Both events fire in every case, so listeners always get the current nickname and height.
    /// </summary>
    public void LoadSettings()
    {
        LoadMoveHandSettings();
        LoadHeadDirectionSetting();
        LoadAutoSprintSetting();
        LoadHandsSettings();

        if (DataSerializer.TryLoadValue(GeneralSettings.PlayerHeight, out float playerHeightLoaded))
            playerHeight = playerHeightLoaded;

        if (DataSerializer.TryLoadValue(GeneralSettings.Nickname, out string nicknameLoaded))
        {
            nickname = nicknameLoaded;
        }
        else
        {
            nickname = GenerateRandomNickname();
        }

        NicknameLoaded?.Invoke(nickname);
        HeightLoaded?.Invoke(playerHeight);
    }

    public void LoadMoveHandSettings()
    {
        if (DataSerializer.TryLoadValue(GeneralSettings.LeftHandDominant, out bool leftHandDominantLoaded))
            leftHandDominant = leftHandDominantLoaded;

        // Stored as an int: any nonzero value means true.
        if (DataSerializer.TryLoadValue(GeneralSettings.UseAmbiInput, out int ambiSettingLoaded))
            useAmbiInput = Convert.ToBoolean(ambiSettingLoaded);

        Logger.Log($"{_logStart} [{nameof(LoadMoveHandSettings)}] left hand dominant: {leftHandDominant}; use ambi input: {useAmbiInput}");
    }
    public void LoadHeadDirectionSetting()
    {
        if (DataSerializer.TryLoadValue(GeneralSettings.UseHeadDirection, out int headDirSetting))
            useHeadDirection = Convert.ToBoolean(headDirSetting);

        Logger.Log($"{_logStart} [{nameof(LoadHeadDirectionSetting)}] use head direction: {useHeadDirection}");
    }
    /// <summary>
    /// Reads nothing from storage and sets alternate sprint to true.
    /// </summary>
    public void LoadAutoSprintSetting()
    {
        useAltSprint = true;

        Logger.Log($"{_logStart} [{nameof(LoadAutoSprintSetting)}] use alt sprint: {useAltSprint}");
    }
    /// <summary>
    /// Each hand loads its attach angle and grab mode only if it has a HandController.
    /// </summary>
    public void LoadHandsSettings()
    {
        if (Data.leftHandController.TryGetComponent(out HandController leftHand))
        {
            leftHand.LoadAttachAngle();
            leftHand.LoadGrabMode();
        }
        if (Data.rightHandController.TryGetComponent(out HandController rightHand))
        {
            rightHand.LoadAttachAngle();
            rightHand.LoadGrabMode();
        }
    }

    /// <summary>
    /// Takes the camera's local height plus 0.1 (1.65 gives 1.75), rescales the model and saves the
    /// value.
    /// </summary>
    public void SavePlayerHeight()
    {
        float newHeight = Data.camera.transform.localPosition.y + 0.1f;
        playerHeight = newHeight;
        SetPlayerHeightCoef(newHeight);

        DataSerializer.Save(GeneralSettings.PlayerHeight, newHeight);
    }

    /// <summary>
    /// Selecting a Marker-layer object with the left hand makes the left hand dominant;
    /// CheckLeftHandExit sets the right hand back.
    /// </summary>
    public void CheckLeftHandEnter(SelectEnterEventArgs enter)
    {
        if (enter.interactable.gameObject.layer == LayerMask.NameToLayer("Marker") && enter.interactable.gameObject.layer != LayerMask.NameToLayer("Second Hand"))
        {
            ChangeDominantHand(true);
        }
    }
    public void CheckLeftHandExit(SelectExitEventArgs exit)
    {
        if (exit.interactable.gameObject.layer == LayerMask.NameToLayer("Marker") && exit.interactable.gameObject.layer != LayerMask.NameToLayer("Second Hand"))
        {
            ChangeDominantHand(false);
        }
    }

    /// <summary>
    /// The marker component is taken from the root of the selected object; InitMarker ignores it if
    /// it is already the current marker or, online, belongs to another client.
    /// </summary>
    public void HandEnter(SelectEnterEventArgs enter)
    {
        if (enter.interactable.gameObject.layer == LayerMask.NameToLayer("Marker"))
        {
            armed = true;
            if (enter.interactableObject.transform.root.TryGetComponent(out Paintball_Marker marker))
                InitMarker(marker);
        }
    }
    public void HandExit(SelectExitEventArgs exit)
    {
        if (exit.interactable.gameObject.layer == LayerMask.NameToLayer("Marker"))
        {
            armed = false;
        }
    }

    /// <summary>
    /// Sets the flag first, then has the Mover reassign action maps and controller constraints.
    /// </summary>
    public void ChangeDominantHand(bool leftHand)
    {
        string target = leftHand ? "left" : "right";
        Logger.Log($"[Player] Changing dominant hand to {target}");
        leftHandDominant = leftHand;
        Data.Mover.AssignActionMaps();
        Data.Mover.AssignControllerConstraints();
    }
    #endregion

    /// <summary>
    /// Once the mode has started, nothing is shown unless the mode uses death particles; before
    /// that, the effects always play. The splash instance is destroyed after 1 second.
    /// </summary>
    public void OnPlayerShotHappened(Vector3 hitPos)
    {
        Logger.Log($"[Player] In OnPlayerShotHappened");

        if (Network.ModeStarted)
        {
            bool useVFX = ClientMasterInteractor.Instance.ModeInfo.UseDeathParticles;

            if (!useVFX)
                return;
        }

        var hitSplash = Instantiate(Data.HitSplash, hitPos, Quaternion.identity).gameObject;
        Utils.WaitAndPerform(1, () => Destroy(hitSplash));

        Data.hitView.ShowHitAt(hitPos);
        Data.DamageDealt.Raise();
    }
    /// <summary>
    /// Stamina and the DamageTaken event apply only to the local or offline player, while the
    /// last-hit view is shown for any copy when the hit was fatal.
    /// </summary>
    public void HandleLocalHit(Vector3 shootPos, Vector3 hitPos, bool stillAlive = true)
    {
        if (Utils.IsOffline || Network.IsLocalPlayer)
        {
            // Apply effect
            Data.Stamina.HandleHit();
            Data.DamageTaken.Raise();
        }
        if (!stillAlive)
        {
            Data.LastHitView.Show(shootPos, hitPos);
        }
        Logger.Log($"{_logStart} Local Player got hit at: {hitPos}; " +
            $"Ball spawn pos: {shootPos}; ");
    }

    public void OtherPlayerKilled(Player otherPlayer)
    {
        Data.OtherPlayerKilled.Raise();
    }

    #region Visibility
    /// <summary>
    /// Hidden objects get invisibleLayer; visible ones get the local or others layer depending on
    /// isLocal.
    /// </summary>
    private void UpdateObjectVisibility(GameObject obj, bool visible, bool isLocal)
    {
        int targetLayer = invisibleLayer;
        if (visible)
        {
            targetLayer = isLocal ? visibleLocalLayer : visibleOthersLayer;
        }
        obj.layer = targetLayer;
    }
    /// <summary>
    /// Every body mesh is re-layered and activated; hiding works through layers, not by
    /// deactivation. Remote calls stop before the camera. For local calls, cullLocal clears the
    /// local layer's bit in the culling mask: with layer 9 the mask loses 512.
    /// </summary>
    public void UpdatePlayerVisibility(bool visible, bool isLocal, bool cullLocal)
    {
        // Apply visibility to player model
        for (int i = 0; i < Data.smrs.Count; i++)
        {
            UpdateObjectVisibility(Data.smrs[i].gameObject, visible, isLocal);
            Data.smrs[i].gameObject.SetActive(true);
        }

        if (!isLocal)
            return;

        if (cullLocal)
            Data.camera.cullingMask &= ~(1 << visibleLocalLayer);    // Remove layer
        else
            Data.camera.cullingMask |= 1 << visibleLocalLayer;   // Add layer

        PlayerVisibilityChanged?.Invoke();
    }

    public void ToggleCamera(bool state)
    {
        Data.camera.enabled = state;
    }
    #endregion

    /// <summary>
    /// Marker spawns at the marker socket; pods fill the belt from the first free index with no
    /// callback.
    /// </summary>
    public void SpawnInventory(bool spawnMarker, bool spawnPods)
    {
        if (spawnMarker)
            SpawnMarker(Data.markerTemplate.gameObject, Data.MarkerSocket.transform.position);
        if (spawnPods)
            SpawnPods(Data.podTemplate.gameObject, Data.PodBelt.PodsActive, null);
    }

    /// <summary>
    /// Online, the instance is network-spawned owned by this client and InitMarker is not called
    /// here; offline it is initialized at once.
    /// </summary>
    public NetworkObject SpawnMarker(GameObject template, Vector3 position)
    {
        if (marker != null)
            return marker.NetworkObject;

        Logger.Log($"{_logStart} Id: {OwnerClientId}; Spawning Marker from {template.name} prefab!");

        var instance = Instantiate(template, position, Quaternion.identity);
        marker = instance.GetComponent<Paintball_Marker>();
        marker.transform.position = position;
        marker.transform.localScale = Vector3.one;

        var spawnedNO = marker.GetComponent<NetworkObject>();

        if (Utils.IsOnline)
            spawnedNO.SpawnWithOwnership(OwnerClientId);
        else
            InitMarker(marker);

        return spawnedNO;
    }

    /// <summary>
    /// Runs the coroutine on this component. Each pod takes about 0.5 s: 0.25 s before the network
    /// spawn and 0.25 s before the callback.
    /// </summary>
    public void SpawnPods(GameObject template, int podsActive, Action<NetworkObjectReference> spawnedCallback)
    {
        StartCoroutine(SpawnPodsRoutine(template, podsActive, spawnedCallback));
    }
    private IEnumerator SpawnPodsRoutine(GameObject template, int podsActive, Action<NetworkObjectReference> spawnedCallback)
    {

        // Fills socket indices from podsActive up to the smaller of socket count and Capacity.
        // With podsActive 2, 5 sockets and capacity 4, indices 2 and 3 get pods.
        for (int i = podsActive; i < Data.PodBelt.PodSockets.Count; i++)
        {
            if (i >= Data.PodBelt.Capacity)
                break;

            Vector3 socketPos = Data.PodBelt.PodSockets[i].transform.position;

            var instance = Instantiate(template, socketPos, Quaternion.identity);
            instance.transform.position = socketPos;
            instance.transform.localScale = Vector3.one;
            instance.GetComponent<Rigidbody>().isKinematic = true;

            Logger.Log($"{_logStart} Id: {OwnerClientId}; Spawning new pod at {socketPos}");
            yield return Utils.WaitForSeconds(0.25f);

            var spawnedObj = instance.GetComponent<NetworkObject>();

            if (Utils.IsOnline)
                spawnedObj.SpawnWithOwnership(OwnerClientId);
            yield return Utils.WaitForSeconds(0.25f);

            spawnedCallback?.Invoke(spawnedObj);
        }
    }

    private void ShowInfo()
    {
        Logger.Log($"{_logStart} Player {Network.OwnerClientId} pos: {transform.position}; " +
            $"Camera pos: {Camera.transform.position}; " +
            $"Pod belt pos: {Data.PodBelt.transform.position}");
    }

    private void PlaceMarkerAt(Vector3 position)
    {
        marker.Rigidbody.isKinematic = false;
        marker.transform.position = position;
    }

    /// <summary>
    /// True when the pod is within 0.1 units of any belt socket.
    /// </summary>
    public bool IsPodInsideSocket(Paintball_Pod pod)
    {
        foreach (var socket in Data.PodBelt.PodSockets)
        {
            if (Vector3.Distance(socket.transform.position, pod.transform.position) <= 0.1f)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Only the local player's copy requests the server deletion.
    /// </summary>
    public void DestroyOwnPod(Paintball_Pod pod)
    {
        if (IsLocalPlayer)
            pod.DeleteServerRpc();
    }

    /// <summary>
    /// Ignores null, the current marker and, online, markers owned by another client. Otherwise it
    /// stores and initializes the marker, raises MarkerSpawned and, for the local or offline
    /// player, shows the socket's interactable.
    /// </summary>
    public void InitMarker(Paintball_Marker newMarker)
    {
        if (newMarker == null)
            return;

        if (newMarker == marker)
            return;

        if (Utils.IsOnline)
        {
            if (newMarker.OwnerClientId != Network.OwnerClientId)
                return;
        }

        marker = newMarker;
        marker.Init(this);
        MarkerSpawned?.Invoke(marker);

        if (IsLocalOrOffline)
            Data.MarkerSocket.ShowInteractable();

        Logger.Log($"{_logStart} Player {OwnerClientId} marker is initialized!");
    }

    /// <summary>
    /// Markers go to the marker socket and pods to the first empty belt socket; if none is empty,
    /// nothing happens.
    /// </summary>
    public void ForceSocketInteraction(XRGrabInteractable interactable, bool isMarker)
    {
        XRSocketInteractor interactor;

        if (isMarker)
        {
            interactor = Data.MarkerSocket.SocketInteractor;
        }
        else
        {
            interactor = Data.PodBelt.FindEmptyInteractor();
        }

        if (interactor != null)
        {
            StartCoroutine(ForceSocketInteractionRoutine(interactor, interactable));
        }
    }

    /// <summary>
    /// For duration seconds, 1 by default, every frame moves the object onto the socket and asks
    /// the interaction manager to select it again.
    /// </summary>
    private IEnumerator ForceSocketInteractionRoutine(XRSocketInteractor targetInteractor, XRGrabInteractable interactable, float duration = 1f)
    {
        float passedTime = 0;
        Logger.Log($"[Player] In ForceSocketInteractionRoutine");
        while (passedTime < duration)
        {
            interactable.transform.position = targetInteractor.transform.position;
            targetInteractor.interactionManager.SelectEnter(targetInteractor, interactable);
            passedTime += Time.deltaTime;
            yield return null;
        }
    }

    /// <summary>
    /// Stops the rigidbody unless it is kinematic and raises MoveToPointHappened before the
    /// deferred move.
    /// </summary>
    public void MoveToPoint(Vector3 position, Quaternion rotation, bool recenter = true, Action onComplete = null)
    {
        if (!Data.Rb.isKinematic)
        {
            Data.Rb.velocity = Vector3.zero;
            Data.Rb.angularVelocity = Vector3.zero;
        }
        Data.MoveToPointHappened.Raise();
        StartCoroutine(MoveToPointRoutine(position, rotation, recenter, onComplete));
    }

    /// <summary>
    /// Waits one frame, moves the player, and zeroes the model's local offset. It recenters if
    /// asked before calling onComplete, so callbacks see the final rig position.
    /// </summary>
    private IEnumerator MoveToPointRoutine(Vector3 position, Quaternion rotation, bool recenter = true, Action onComplete = null)
    {
        yield return null;
        transform.SetPositionAndRotation(position, rotation);
        Data.playerModel.transform.localPosition = Vector3.zero;

        if (recenter)
            Recenter();

        onComplete?.Invoke();
    }

    /// <summary>
    /// Turns both arm position/rotation constraints and the head constraint on or off together.
    /// </summary>
    public void UpdateConstraints(bool state)
    {
        Data.leftArmPosConstraint.enabled = state;
        Data.leftArmRotConstraint.enabled = state;

        Data.rightArmPosConstraint.enabled = state;
        Data.rightArmRotConstraint.enabled = state;

        Data.headConstraint.enabled = state;
    }

    #region Scoreboard
    /// <summary>
    /// Disables the status bar interactor while the info is shown. After 0.5 s it activates
    /// ScoreboardCamera and deactivates it again in the Utils.W2Frames callback.
    /// </summary>
    public void ShowGameInfo()
    {
        Data.statusBarInteractor.enabled = false;
        Data.blink.UseRT();
        Data.StatusBar.Show();
        Data.Scoreboard.Show();

        Utils.WaitAndPerform(0.5f, () =>
        {
            Data.ScoreboardCamera.gameObject.SetActive(true);
            Utils.W2Frames(() =>
            {
                Data.ScoreboardCamera.gameObject.SetActive(false);
            });
        });
    }
    /// <summary>
    /// Re-enables the status bar interactor that ShowGameInfo disabled.
    /// </summary>
    public void HideGameInfo()
    {
        Data.statusBarInteractor.enabled = true;
        Data.StatusBar.Hide();
        Data.Scoreboard.Hide();
    }
    #endregion

    /// <summary>
    /// Spawns a doll at the given poses; it keeps its default name unless one is given, and is
    /// destroyed after 30 seconds.
    /// </summary>
    public void DebugDoll(Vector3 pos, Vector3 lHandPos, Vector3 rHandPos, string name = null, string colInfo = null)
    {
        Logger.Log($"[Player] [DebugDoll] Col info: " + colInfo);
        var doll = Instantiate(Data.Doll);
        doll.Init(pos, lHandPos, rHandPos, colInfo);
        doll.gameObject.name = string.IsNullOrEmpty(name) ? doll.gameObject.name : name;

        Utils.WaitAndPerform(30, () =>
        {
            Destroy(doll.gameObject);
        });
    }

    /// <summary>
    /// When activated, exactly one team icon is shown; otherwise both are hidden.
    /// </summary>
    public void UpdateTeamIcon(bool activate, bool isRed)
    {
        if (activate)
        {
            Data.RedTeamIcon.SetActive(isRed);
            Data.BlueTeamIcon.SetActive(!isRed);
        }
        else
        {
            Data.RedTeamIcon.SetActive(false);
            Data.BlueTeamIcon.SetActive(false);
        }
    }

    #region Perks
    /// <summary>
    /// Starts from the current MaxValue, not a stored default. With state true, 100 and value 1.5
    /// give 150; with state false, the current value is passed unchanged.
    /// </summary>
    public void ApplyStaminaBoost(float value, bool state)
    {
        float reqValue = Data.Stamina.MaxValue;
        if (state)
            reqValue = Data.Stamina.MaxValue * value;

        Data.Stamina.UpdateMaxValue(reqValue);
    }
    /// <summary>
    /// Resets to the default before multiplying, so repeated calls do not stack: a default of 3
    /// with value 1.2 gives 3.6.
    /// </summary>
    public void ApplyMobilityBoost(float value, bool state)
    {
        Mover.storedLocomotionSpeed = Mover.defaultLocomotionSpeed;
        if (state)
            Mover.storedLocomotionSpeed = Mover.defaultLocomotionSpeed * value;
    }
    /// <summary>
    /// Jump and slide punch forces reset to their defaults and are scaled together when state is
    /// true.
    /// </summary>
    public void ApplyStrengthBoost(float value, bool state)
    {
        Mover.jumpForce = Mover.defaultJumpForce;
        Mover.slidePunchForce = Mover.defaultSlidePunchForce;
        if (state)
        {
            Mover.jumpForce *= value;
            Mover.slidePunchForce *= value;
        }

        Logger.Log($"{_logStart} Updating jumpForce to: {Mover.jumpForce}");
    }
    #endregion

    /// <summary>
    /// A null collider is logged and ignored; null entries in Data.Colliders are skipped.
    /// </summary>
    public void IgnoreCollider(Collider collider)
    {
        if (collider == null)
        {
            Logger.LogError($"[Player] in IgnoreCollider; Collider is null!", this);
            return;
        }
        for (int i = 0; i < Data.Colliders.Count; i++)
        {
            if (Data.Colliders[i] != null)
                Physics.IgnoreCollision(Data.Colliders[i], collider);
        }
    }

    public void UpdateInTransitionState(bool state)
    {
        inTransition = state;
    }

    public void UpdateBlink(bool open)
    {
        if (open)
            Data.blink.OpenEyes();
        else
            Data.blink.CloseEyes();
    }

    public void UpdateGameInfoVisibility(bool show)
    {
        if (show)
            ShowGameInfo();
        else
            HideGameInfo();
    }

    /// <summary>
    /// Has an effect only offline; online the flag stays as it was.
    /// </summary>
    public void ApplyLayoutEditorSetup()
    {
        if (!Utils.IsOffline)
            return;

        inLayoutEditor = true;
    }
}
