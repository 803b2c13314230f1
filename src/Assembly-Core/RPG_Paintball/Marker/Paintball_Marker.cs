/*
 * Runs a paintball marker held in VR: it fires paintballs locally, mirrors each shot to other
 * clients, and manages grab, visibility and barrel-plug state. A trigger activation goes through
 * Shoot, which checks CanShoot and starts ShootRoutine. That routine rolls spread and muzzle
 * energy and spawns a local ball; online, it also sends the same values to the server RPC, which
 * stores them in network variables and increments a shot counter. Non-owning clients watch that
 * counter in FixedUpdate and replay the shot through NetworkShootRoutine. Ramping, polled from
 * Update, keeps firing at the fire-rate interval while trigger pulls stay close together.
 */
using System.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR.Interaction.Toolkit;

public class Paintball_Marker : NetworkBehaviour, IPerkable, IVisualsUpdatable
{
    [SerializeField] private MarkerStats _stats;

    [SerializeField] private bool _rampingMode;
    /// <summary>
    /// Largest gap in seconds between trigger pulls that still counts toward ramping; a longer gap
    /// resets the ramp counter and turns ramping off.
    /// </summary>
    [SerializeField] private float rampingStage;
    [SerializeField] private Paintball _paintballTemplate;
    [SerializeField] private GameObject _transform;
    [SerializeField] private GameObject _visuals;
    [SerializeField] private GameObject _barrelPlug;
    [SerializeField] private GameObject _secondHandGrab;
    [SerializeField] private Collider _barrelCollider;
    [SerializeField] private GameEvent _shotHappened;
    [SerializeField] private Mesh _mesh;
    [SerializeField] private MarkerBox _physicsBox;
    [SerializeField] private MarkerGrabDirectionManager _grabDirectionManager;
    /// <summary>
    /// When false, UpdateRamping never runs, so useRamping is never changed and Shoot keeps
    /// starting its own coroutine.
    /// </summary>
    [SerializeField] private bool _rampingAvailable = true; // Флаг для включения/выключения рампы
    public Animator animator;

    private bool renderEnabled = true;

    private const string _logStart = "[Paintball_Marker]";
    private const string _boltAnimationStateName = "Armature|Bolt_Action";

    private Paintball_Loader _loader;
    private Paintball_Barrel _barrel;
    private bool _shooting;
    private Rigidbody _rigidbody;
    private XRGrabInteractable _interactable;
    private XRBaseInteractable _secondInteractable;
    private int _layerVisible;
    private int _layerInvisible;

    private Player _owner;
    private float _playerSpeedPercent;
    private LODGroup _lodGroup;

    /// <summary>
    /// Inspector value captured in Awake; outside private or custom lobbies, ramping follows the
    /// player's mode setting only if this was true.
    /// </summary>
    private bool _rampingModeStart;
    private EquipmentSkin _skin;

    /// <summary>
    /// Added on top of the spread curve result; UpdateBreakOffSpread keeps it at zero or above.
    /// </summary>
    private float _breakOffSpreadMultiplier;

    /// <summary>
    /// Incremented by the server once per shot; non-owners compare it with their local shootCount
    /// to detect shots they have not replayed yet.
    /// </summary>
    private readonly NetworkVariable<int> _networkShootCount = new NetworkVariable<int>();
    private readonly NetworkVariable<Vector3> _networkBarrelPosition = new NetworkVariable<Vector3>();
    private readonly NetworkVariable<Vector3> _networkBarrelForward = new NetworkVariable<Vector3>();
    private readonly NetworkVariable<Vector3> _networkSpread = new NetworkVariable<Vector3>();
    private readonly NetworkVariable<float> _networkMuzzleEnergy = new NetworkVariable<float>();

    /// <summary>
    /// Owner write permission lets the owning client set render and plug state directly, while
    /// every other client reads them in FixedUpdate and UpdatePlugLayer.
    /// </summary>
    private readonly NetworkVariable<bool> _networkRenderEnabled = new NetworkVariable<bool>(true, writePerm: NetworkVariableWritePermission.Owner);
    private readonly NetworkVariable<bool> _networkPlugEnabled = new NetworkVariable<bool>(true, writePerm: NetworkVariableWritePermission.Owner);

    /// <summary>
    /// Last shot counter value this client has replayed.
    /// </summary>
    private int shootCount;

    /// <summary>
    /// False while the barrel plug is on; only ChangePlugState writes it.
    /// </summary>
    private bool canShoot;

    public event UnityAction ShotHappened;

    /// <summary>
    /// Reset to zero by Shoot and advanced by ShotTimer, so it measures the time since the last
    /// trigger pull.
    /// </summary>
    private float timeSinceLastTriggerPull = 0.0f;
    /// <summary>
    /// Reset by ShootRoutine and advanced by Ramping, so it measures the time since the last
    /// ramping shot.
    /// </summary>
    private float timeSinceLastShot = 0.0f;
    private int shotsInaRowForRamping = 0;
    private bool useRamping = false;
    /// <summary>
    /// Smoothed spread boost from prone pulling movement, carried between shots by
    /// CalculateSpreadFactor.
    /// </summary>
    private float pronePullingBoost;

    private ColorSkinOffline _paintballSkinOffline;
    private ColorSkinOffline _paintSkinOffline;

    public Rigidbody Rigidbody => _rigidbody;
    public XRGrabInteractable Interactable => _interactable;
    public MarkerStats Stats => _stats;
    public Paintball_Loader Loader => _loader;
    public GameObject Visuals => _visuals;
    public Player Owner => _owner;

    /// <summary>
    /// True offline, or online when this client owns the marker and the owner is not the server.
    /// </summary>
    public bool LocalOrOffline => Utils.IsOffline || (IsOwner && !IsOwnedByServer);

    private void Awake()
    {
        _rampingModeStart = _rampingMode;
        _layerVisible = gameObject.layer;
        // Layer used to hide the barrel plug; UpdatePlugLayer switches the plug between this and
        // the marker's own layer.
        _layerInvisible = LayerMask.NameToLayer("TransparentFX");

        _rigidbody = GetComponent<Rigidbody>();
        _loader = GetComponentInChildren<Paintball_Loader>();
        _barrel = GetComponentInChildren<Paintball_Barrel>();
        _interactable = GetComponent<XRGrabInteractable>();
        _secondInteractable = _secondHandGrab.GetComponent<XRBaseInteractable>();
        _lodGroup = GetComponent<LODGroup>();
        _skin = GetComponent<EquipmentSkin>();

        // Offline, the component whose category is PaintballShell becomes the shell skin and every
        // other one becomes the paint skin; if there are several, the last one found wins.
        if (Utils.IsOffline)
        {
            var skins = GetComponents<ColorSkinOffline>();
            foreach (var skin in skins)
            {
                if (skin.Category == ItemCategory.PaintballShell)
                {
                    _paintballSkinOffline = skin;
                }
                else
                {
                    _paintSkinOffline = skin;
                }
            }
        }

        // Online markers start with grabbing disabled until Init or OnNetworkSpawn enables it for
        // the owner.
        if (Utils.IsOnline)
        {
            transform.localScale = Vector3.one;
            InitInteractableState(false);
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();

        // Undoes the subscription that Start makes, which exists only in offline play.
        if (Utils.IsOffline)
        {
            if (_paintballSkinOffline != null)
            {
                _paintballSkinOffline.CurSkinChanged -= OnPaintballSkinChanged;
            }
        }
    }

    private void Start()
    {
        _loader.Init(this);
        _rigidbody.interpolation = RigidbodyInterpolation.Interpolate;

        if (Utils.IsOffline)
        {
            _loader.Fill();
            // An offline marker starts with the plug removed, so canShoot becomes true at once.
            ChangePlugState(false);

            _paintballSkinOffline.CurSkinChanged += OnPaintballSkinChanged;
            OnPaintballSkinChanged(_paintballSkinOffline.CurSkin);
        }
    }

    public void Init(Player player)
    {
        _owner = player;

        if (Utils.IsOnline)
        {
            InitInteractableState(IsOwner);
        }
    }

    private void FixedUpdate()
    {
        if (Utils.IsServer)
        {
            return;
        }

        // A counter above shootCount means the owner fired since the last tick; the counter is
        // then copied, so several shots between two ticks are replayed once with the latest
        // values.
        if (!IsOwner && Utils.IsOnline && shootCount < _networkShootCount.Value)
        {
            NetworkShootRoutine();
            shootCount = _networkShootCount.Value;
        }

        bool isActive = Utils.IsOnline ? _networkRenderEnabled.Value : renderEnabled;
        if (_visuals.activeInHierarchy != _networkRenderEnabled.Value)
        {
            _visuals.SetActive(isActive);
            _loader.Visuals.SetActive(isActive);
        }

        UpdatePlugLayer();

        if (LocalOrOffline)
        {
            // Markers showing a preset skin stay kinematic, and the grab logic below is skipped.
            if (_skin.PresetSkin)
            {
                _rigidbody.isKinematic = true;
                return;
            }

            bool isMainHandGrabbed = _interactable.interactorsSelecting.Count > 0;
            bool isSecondHandGrabbed = _secondInteractable.interactorsSelecting.Count > 0;
            // Kinematic while either hand holds the marker, so physics does not fight the grab;
            // with no hand on it, the marker falls freely.
            _rigidbody.isKinematic = isMainHandGrabbed || isSecondHandGrabbed;
        }
    }

    private void Update()
    {
        if (Utils.IsOnline && !IsOwner)
        {
            return;
        }

        // Обновляем рампу только если она доступна
        if (_rampingAvailable)
        {
            UpdateRamping();
        }
    }

    private void UpdateRamping()
    {
        if (Utils.IsOnline)
        {
            if (_owner != null)
            {
                // Private or custom lobbies always take the player's ramping setting; in other
                // matches it applies only when the marker started in ramping mode, otherwise the
                // current value is kept.
                if (ClientMasterInteractor.Instance.ConnectedToPrivateOrCustom)
                {
                    _rampingMode = _owner.Network.PlayerModeInfo.RampingEnabled;
                }
                else if (_rampingModeStart)
                {
                    _rampingMode = _owner.Network.PlayerModeInfo.RampingEnabled;
                }
            }
        }

        if (_rampingMode)
        {

            // Example: rampingStage 0.25 and pulls every 0.2 s keep the counter climbing; once
            // ShootRoutine has run four times in a row, the count exceeds 3 and ramping turns on.
            if (ShotTimer() <= rampingStage)
            {
                
                if(shotsInaRowForRamping > 3)
                {
                    useRamping = true;
                }
            }
            else
            {
                shotsInaRowForRamping = 0;
                useRamping = false;
            }

            ShotTimer();

            if (useRamping)
            {
                Ramping();
            }
        }

    }

    /// <summary>
    /// Adds frame time until the shoot delay has passed, then starts ShootRoutine, which resets
    /// timeSinceLastShot. At a fire rate of 10 this fires about every 0.1 s. Only the loader check
    /// inside ShootRoutine gates these shots.
    /// </summary>
    public void Ramping()
    {
        if(timeSinceLastShot <= CalculateShootDelay())
        {
            timeSinceLastShot += Time.deltaTime;
            return;
        }

        StartCoroutine(ShootRoutine());
        return;
    }

    /// <summary>
    /// Each call adds the current frame's deltaTime before returning the total.
    /// </summary>
    public float ShotTimer()
    {
        timeSinceLastTriggerPull += Time.deltaTime;
        return timeSinceLastTriggerPull;
    }

    /// <summary>
    /// Assigns an owner only if none is set yet. It reads the root Player of the first selecting
    /// interactor, so at least one interactor must be selecting or the index access throws.
    /// </summary>
    public void ChangeOwner()
    {
        if (_owner != null)
        {
            return;
        }

        if (Utils.IsOnline && !IsOwner)
        {
            return;
        }

        _owner = _interactable.interactorsSelecting[0].transform.root.GetComponent<Player>();
    }

    public void Reload()
    {
        _loader.Fill();
    }

    /// <summary>
    /// The plug starts on the hidden layer every tick; it is shown only online, while rendering is
    /// enabled and the networked plug flag is true.
    /// </summary>
    public void UpdatePlugLayer()
    {
        if (_barrelPlug != null)
        {
            _barrelPlug.layer = _layerInvisible;
            if (Utils.IsOnline && _networkRenderEnabled.Value)
            {
                _barrelPlug.layer = _networkPlugEnabled.Value ? _layerVisible : _layerInvisible;
            }
        }
    }

    public void ParentToHand(SelectEnterEventArgs args)
    {
        transform.SetParent(args.interactorObject.transform);
    }

    public void Unparent(SelectExitEventArgs args)
    {
        transform.SetParent(null);
    }

    /// <summary>
    /// While ramping is active, a pull only resets the pull timer, which keeps the ramp alive; the
    /// ramp loop fires the shots itself.
    /// </summary>
    public void Shoot(ActivateEventArgs args)
    {
        
        if (!CanShoot())
        {
            return;
        }

        // Ignores activations from any interactor other than the one currently selecting the
        // marker.
        if(args.interactor != Interactable.selectingInteractor)
        {
            return;
        }

        if (!useRamping)
        {
            StartCoroutine(ShootRoutine());
        }

        timeSinceLastTriggerPull = 0.0f;
    }

    /// <summary>
    /// Restarts the bolt animation only after the current bolt cycle has finished (normalizedTime
    /// of 1 or more), so a running cycle is never cut short.
    /// </summary>
    public void PlayBoltAnimation()
    {
        if (animator.GetCurrentAnimatorStateInfo(0).IsName(_boltAnimationStateName))
        {
            if (animator.GetCurrentAnimatorStateInfo(0).normalizedTime < 1)
            {
                return;
            }
        }

        animator.SetTrigger("BoltAction");
    }

    public bool CanShoot()
    {
        // With no owner assigned, the input check is skipped and only the loader, barrel and plug
        // states decide.
        if (_owner != null && !_owner.InputActive)
        {
            return false;
        }

        return _loader.CanShoot() && _barrel.CanShoot && canShoot;
    }

    public void HoldMarker(SelectEnterEventArgs args)
    {

        if(args.interactorObject.transform.gameObject.TryGetComponent(out HandController hc))
        {
            _transform.transform.localRotation = Quaternion.identity;
        }

    }

    public void ReleaseMarker(SelectExitEventArgs args)
    {

        if (args.interactorObject.transform.gameObject.TryGetComponent(out HandController hc))
        {
            _transform.transform.localRotation = Quaternion.identity;
            _rigidbody.isKinematic = false;
        }

    }

    public void PlayAudio()
    {
        _barrel.PlayAudio();
    }

    /// <summary>
    /// Called from a select event, only interactors on the Hands layer reset the marker; a call
    /// with null args always resets it.
    /// </summary>
    public void ResetState(SelectEnterEventArgs args = null)
    {
        if (args != null)
        {
            if (args.interactorObject.transform.gameObject.layer != LayerMask.NameToLayer("Hands"))
            {
                return;
            }
        }

        UpdateInteractionState(true);
        UpdateVisualsState(true);
    }

    public void StartManualInteraction(XRBaseInteractor interactor)
    {
        // Moves the marker onto the interactor before forcing the selection, so the grab starts at
        // the hand.
        transform.position = interactor.transform.position;
        interactor.StartManualInteraction(_interactable);
    }

    private Paintball InstantiatePaintball(
        Vector3 shootPosition,
        Vector3 shootForward,
        float muzzleEnergy,
        Vector3 spread,
        bool localPlayerBall,
        ColorSkinItem shellSkin,
        ColorSkinItem paintSkin)
    {
        var paintball = Instantiate(_paintballTemplate, shootPosition, Quaternion.identity);
        // Example: forward (0,0,1), energy 50 and spread (0.2,-0.1,0) give a force of
        // (0.2,-0.1,50).
        var force = shootForward * muzzleEnergy + spread;
        paintball.Rigidbody.AddForce(force);
        paintball.BeingShot(true);
        paintball.Init(localPlayerBall, _owner, shellSkin, paintSkin);

        // Keeps the new ball from colliding with its own barrel.
        Physics.IgnoreCollision(_barrelCollider, paintball.Collider);

        if (localPlayerBall)
        {
            paintball.InitShootPos(shootPosition);
        }

        return paintball;
    }

    public void ChangePlugState(bool state)
    {
        string log = state ? "enabled" : "disabled";
        Logger.Log($"{_logStart} Player's {OwnerClientId} marker plug is {log}");

        // The plug blocks shooting here and in the barrel; only the owner writes the networked
        // flag, as its write permission requires.
        canShoot = !state;
        _barrel.UpdateCanShootState(canShoot);
        if (IsOwner)
        {
            _networkPlugEnabled.Value = state;
        }

        
    }

    [ServerRpc]
    private void NetworkShootHappenedServerRpc(
        Vector3 barrelPosition,
        Vector3 barrelForward,
        float muzzleEnergy,
        Vector3 spread)
    {
        var networkManager = NetworkManager;
        // Returns without changes when networking is not running, so no counter increment is sent.
        if (networkManager == null || !networkManager.IsListening)
        {
            return;
        }

        _networkShootCount.Value++;
        _networkBarrelPosition.Value = barrelPosition;
        _networkBarrelForward.Value = barrelForward;
        _networkMuzzleEnergy.Value = muzzleEnergy;
        _networkSpread.Value = spread;
    }

    private IEnumerator ShootRoutine()
    {
        _shooting = true;
        var ballsPerShot = 1;
        shotsInaRowForRamping++;

        for (int i = 0; i < ballsPerShot; i++)
        {
            if (_loader.CanShoot())
            {
                Vector3 spread = Vector3.zero;
                float spreadFactor = 0;
                // A successful big-spread roll replaces the normal movement-based spread for this
                // shot.
                if (_stats.RollForBigSpread(out var bigSpreadFactor))
                {
                    spreadFactor = bigSpreadFactor;
                }
                else
                {
                    spreadFactor = CalculateSpreadFactor();
                }

                // Each axis gets an independent uniform offset in the range from minus to plus
                // spreadFactor.
                spread.x += UnityEngine.Random.Range(-spreadFactor, spreadFactor);
                spread.y += UnityEngine.Random.Range(-spreadFactor, spreadFactor);
                spread.z += UnityEngine.Random.Range(-spreadFactor, spreadFactor);

                float muzzleEnergy = _stats.CalculateMuzzleEnergy();

                ColorSkinItem shellSkin;
                ColorSkinItem paintSkin;

                if (Utils.IsOffline)
                {
                    shellSkin = _paintballSkinOffline.CurSkin;
                    paintSkin = _paintSkinOffline.CurSkin;
                }
                else
                {
                    // Get actual skins and pass them to the network router
                    shellSkin = _loader.NetworkShellSkin;
                    paintSkin = _loader.NetworkPaintSkin;

                    // The RPC receives the same position, direction, energy and spread as the
                    // local ball, so remote replays use the same force.
                    NetworkShootHappenedServerRpc(_barrel.Muzzle.position, _barrel.Muzzle.forward, muzzleEnergy, spread);
                }

                InstantiatePaintball(_barrel.Muzzle.position, _barrel.Muzzle.forward, muzzleEnergy, spread,
                    true, shellSkin, paintSkin);

                _barrel.Particles.Play();
                PlayBoltAnimation();
                PlayAudio();

                ShotHappened?.Invoke();
                _shotHappened.Raise(false);
            }

            if (i + 1 < ballsPerShot)
            {
                yield return null;
            }
        }

        timeSinceLastShot = 0;

        // _shooting stays true for one shoot delay after the ball leaves.
        yield return Utils.WaitForSeconds(CalculateShootDelay());
        _shooting = false;
    }

    /// <summary>
    /// Converts the fire rate into seconds between shots; for example, a rate of 8 gives 0.125 s. A
    /// lobby override is used only in private or custom lobbies and only when it is positive.
    /// </summary>
    private float CalculateShootDelay()
    {
        var fireRate = _stats.FireRate;
        if (Utils.IsOnline && _owner != null)
        {
            if (ClientMasterInteractor.Instance.ConnectedToPrivateOrCustom && _owner.Network.PlayerModeInfo.FireRate > 0)
            {
                fireRate = _owner.Network.PlayerModeInfo.FireRate;
            }
        }
        
        return 1 / fireRate;
    }

    /// <summary>
    /// Replays a remote shot from the synced values; localPlayerBall is false, so no shoot position
    /// is recorded and the _shotHappened game event is not raised.
    /// </summary>
    private void NetworkShootRoutine()
    {
        // Read skins from loader network variables synced across network
        ColorSkinItem shellSkin = _loader.NetworkShellSkin;
        ColorSkinItem paintSkin = _loader.NetworkPaintSkin;

        InstantiatePaintball(_networkBarrelPosition.Value, _networkBarrelForward.Value,
            _networkMuzzleEnergy.Value, _networkSpread.Value,
            false, shellSkin, paintSkin);

        _barrel.Particles.Play();
        PlayBoltAnimation();
        PlayAudio();
        ShotHappened?.Invoke();
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // Clients enable grabbing only on the owner's marker and make the body dynamic with
        // interpolation.
        if (Utils.IsNotServer)
        {
            InitInteractableState(IsOwner);
            _rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
            _rigidbody.isKinematic = false;
        }

        // The server and non-owners destroy the grab-direction manager and the physics box.
        if(IsServer || !IsOwner)
        {
            Destroy(_grabDirectionManager);
            Destroy(_physicsBox.gameObject);
        }
    }

    private void InitInteractableState(bool state)
    {
        if (_interactable == null)
        {
            _interactable = GetComponent<XRGrabInteractable>();
        }

        // Toggles every grab collider, the grab component and the second-hand grab together.
        for (int i = 0; i < _interactable.colliders.Count; i++)
        {
            _interactable.colliders[i].gameObject.SetActive(state);
        }

        _interactable.enabled = state;
        _secondHandGrab.SetActive(state);
    }

    public void UpdateInteractionState(bool state)
    {
        var layer = state ? "Marker" : "Ignore Hands";
        // Only the first grab collider changes layer; Marker makes it grabbable, while Ignore
        // Hands hides it from hands.
        _interactable.colliders[0].gameObject.layer = LayerMask.NameToLayer(layer);
    }

    public void UpdateVisualsState(bool state)
    {
        renderEnabled = state;
        if (Utils.IsOnline)
        {
            // Writing this variable needs ownership because of its owner-only write permission.
            _networkRenderEnabled.Value = state;
        }
        _visuals.SetActive(state);
        _loader.Visuals.SetActive(state);
    }

    private float CalculateSpreadFactor()
    {
        if (_owner == null)
        {
            return _stats.SpreadCurve.Evaluate(0);
        }

        // Eases the boost toward the current pull speed times its multiplier; the step is
        // fixedDeltaTime times the recovery speed, and it happens once per shot rather than once
        // per frame.
        pronePullingBoost = Mathf.Lerp(pronePullingBoost, _owner.Data.Mover.pullVelocity.magnitude * _stats.pronePullSpreadMultiplier, Time.fixedDeltaTime * _stats.proneRecoverySpeed);
        // Example: a speed of 2 with a max of 4 gives 0.5; with a boost of 0.1 that becomes 0.6,
        // and two hands with a multiplier of 0.5 make it 0.3 before the curve is read.
        _playerSpeedPercent = (_owner.Data.Rb.velocity.magnitude / _owner.Data.Mover.MaxSpeed) + pronePullingBoost;

        if (_interactable != null && _secondInteractable != null && _interactable.interactorsSelecting.Count > 0 && _secondInteractable.interactorsSelecting.Count > 0)
        {
            _playerSpeedPercent *= _stats.TwoHandsSpreadMultiplier;
        }

        return _stats.SpreadCurve.Evaluate(_playerSpeedPercent) + _breakOffSpreadMultiplier;
    }

    public void UpdateVisualsInfo(VisualsInfo info)
    {
        if (info is MarkerSkinInfo markerVisuals)
        {
            markerVisuals.SMR.sharedMesh = _mesh;

            _visuals = markerVisuals.gameObject;
            _barrelPlug = markerVisuals.BarrelPlug;

            // The animator is disabled with no avatar and restored in the callback given to
            // Utils.W1Frame, which then assigns the new skin's avatar.
            animator.avatar = null;
            animator.enabled = false;
            Utils.W1Frame(() =>
            {
                animator.enabled = true;
                animator.avatar = markerVisuals.Avatar;
            });

            // Copies the first LOD's renderers, appends the skin mesh and plug renderers, and sets
            // this as the only LOD; any other LODs are dropped.
            var lod = _lodGroup.GetLODs()[0];
            var newRenderers = new Renderer[lod.renderers.Length + 2];
            for (var i = 0; i < lod.renderers.Length; i++)
            {
                newRenderers[i] = lod.renderers[i];
            }
            newRenderers[newRenderers.Length - 2] = markerVisuals.SMR;
            newRenderers[newRenderers.Length - 1] = markerVisuals.BarrelPlug.GetComponent<MeshRenderer>();

            lod.renderers = newRenderers;
            _lodGroup.SetLODs(new[] { lod });

            Logger.Log($"{_logStart} Visuals info was updated!", this);
        }
    }

    public void UpdateBreakOffSpread(float multiplier)
    {
        // Negative values are clamped to zero, so break-off never reduces spread.
        if (multiplier < 0)
        {
            multiplier = 0;
        }

        _breakOffSpreadMultiplier = multiplier;
    }

    private void OnPaintballSkinChanged(ColorSkinItem paintballSkin)
    {
        // Offline skin changes go straight to the loader's shell skin.
        _loader.ApplyShellSkinOffline(paintballSkin);
    }
}
