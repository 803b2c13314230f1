/*
 * Runs a paintball pod that is carried by hand and, when tipped upside down with its lid open,
 * spills its load as spawned fill balls and is then removed. FixedUpdate drives it. On the server
 * it only runs an idle timer while the server owns the object. On clients and offline it mirrors
 * the lid state for non-owners, triggers the spill, syncs visibility from a network variable and
 * schedules deletion once the pod is empty and released. The grab callbacks reset the idle timer
 * and record the holding player, and visuals updates swap renderer references and reapply the
 * shell colour.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using NaughtyAttributes;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.XR.Interaction.Toolkit;

public class Paintball_Pod : NetworkBehaviour, IShakeable, IVisualsUpdatable
{
    [SerializeField] private FillBall fillBallTemplate;
    [SerializeField] private List<Collider> _colliders = new List<Collider>();
    [SerializeField] private int fillBallsAmount;
    [SerializeField] private float fillBallsForce;
    [SerializeField] private Transform ballsSpawnPoint;
    [SerializeField] private GameObject visual;
    [SerializeField] private GameObject grabVolume;
    [SerializeField] private ParticleSystem particles;
    [SerializeField] private ParticleSystem networkParticles;
    [SerializeField] private GameObject ballsModel;
    [SerializeField] private List<Renderer> _ballsRenderers = new List<Renderer>();
    [SerializeField] private float maxUnuseTime;
    [SerializeField] private XRGrabInteractable _interactable;
    [SerializeField] private ShakeSoundPerformer shakeSoundPerformer;
    [SerializeField] private PaintballSkin _shellSkin;
    [SerializeField] private PaintballSkin _paintSkin;
    

    // Network vars
    private readonly NetworkVariable<bool> _networkRenderEnabled =
        new NetworkVariable<bool>(true, NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Owner);

    private const string _logStart = "[Paintball_Pod]";
    
    public int capacity;
    public Animator animator;
    public AudioSource audioSource;
    public AudioClip[] drain;
    public AudioClip[] popOpen;

    private Rigidbody _rb;

    private bool lidOpen;

    /// <summary>
    /// The pop sound plays only on a false-to-true change. NetworkAnimate writes this every frame,
    /// so without the equality guard the sound would replay constantly.
    /// </summary>
    private bool LidOpenValue
    {
        get => lidOpen;
        set
        {
            if (lidOpen == value)
                return;
            lidOpen = value;
            
            if (lidOpen)
                PopOpenSound();
        }
    }

    private bool audioPlayed;
    private int currentAmount;
    private bool _notUsed = true;
    private bool _inHand;
    private float _notUsedPassedTime;
    private Coroutine destroyRoutine;
    private Player _owner;
    private bool renderEnabled = true;
    private ParticleSystem _requiredParticles;
    private LODGroup _lodGroup;

    /// <summary>
    /// True offline, or online only when this peer owns the network object.
    /// </summary>
    public bool IsLocal => Utils.IsOffline || Utils.IsOnline && NetworkObject.IsOwner;
    public XRGrabInteractable Interactable => _interactable;
    public int CurrentAmount => currentAmount;
    public int Capacity => capacity;
    public Rigidbody Rigidbody => _rb;
    public bool HaveBalls => currentAmount > 0;
    public bool ReadyToSpawn => HaveBalls && CheckView();
    public ShakeSoundPerformer ShakeSoundPerformer => shakeSoundPerformer;
    public GameObject Visuals => visual;
    
    public event UnityAction BallsSpillHappened;

    private void Awake()
    {
        _rb = GetComponent<Rigidbody>();
        _lodGroup = GetComponent<LODGroup>();
    }

    private void Start()
    {
        if (Utils.IsOffline)
        {
            _notUsed = false;
            _requiredParticles = particles;
            InitPaintballSkins();
        }
        
        currentAmount = capacity;
        shakeSoundPerformer.Init(this, _interactable);
        _rb.isKinematic = true;
        _rb.interpolation = RigidbodyInterpolation.Interpolate;
        
    }

    /// <summary>
    /// Measures the angle between the pod's up and world up with acos of the dot product. Both are
    /// unit vectors, so the denominator is 1. Upside down gives dot -1, which is 180 degrees and
    /// true. Lying on its side gives dot 0, which is 90 degrees and false, so the pod must tilt
    /// more than 10 degrees past horizontal.
    /// </summary>
    private bool CheckView()
    {
        Vector3 lineA = transform.up;
        Vector3 lineB = Vector3.up;
        
        float dotProduct = Vector3.Dot(lineA, lineB);
        float denominator = lineB.magnitude * lineA.magnitude;
        float angleCos = dotProduct / denominator;
        
        float angle = Mathf.Acos(angleCos) * Mathf.Rad2Deg;

        return angle > 100;
    }

    private void FixedUpdate()
    {
        // While the server owns the object, _notUsed is true and the timer runs. Any change in
        // that state restarts the count. The return keeps all client and offline logic off the
        // server.
        if(IsServer)
        {
            bool buf = _notUsed;
            _notUsed = IsOwnedByServer;
            if(_notUsed != buf)
                _notUsedPassedTime = 0;
            
            if(_notUsed)
                NotUsedTimerTick();

            return;
        }
        
        // Non-owners take the lid state from the animator's Opened parameter instead of from
        // LidOpen calls, so the setter plays the pop sound for them too.
        if (Utils.IsClient && !IsOwner)
            NetworkAnimate();

        if (ReadyToSpawn && LidOpenValue)
            ParticleRain();

        // Online, the network variable wins, so every peer follows the owner's UpdateVisualsState
        // and overrides any local SetActive.
        bool buf2 = Utils.IsOffline ? renderEnabled : _networkRenderEnabled.Value;
        if (visual.activeInHierarchy != buf2)
            visual.SetActive(buf2);

        // destroyRoutine is never cleared, so the 10 second removal of an empty, released pod is
        // scheduled at most once per pod.
        if ((IsOwner || Utils.IsOffline) && !_inHand && !HaveBalls && destroyRoutine == null)
            destroyRoutine = StartCoroutine(DestroyRoutine(10f));

        // _notUsed becomes true on release and false on grab, so only a pod left lying accumulates
        // idle time.
        if((IsOwner || Utils.IsOffline) && _notUsed)
            NotUsedTimerTick();
    }

    private void NetworkAnimate()
    {
        LidOpenValue = animator.GetBool("Opened");
    }

    /// <summary>
    /// Passes Utils.WaitAndPerformCyclic the 0.1 interval, fillBallsAmount and a spawn callback.
    /// Each ball receives capacity / fillBallsAmount by integer division, so capacity 100 with 3
    /// balls gives 33 each and 99 in total.
    /// </summary>
    private void ParticleRain()
    {
        if (Utils.IsOffline || Utils.IsNotServer)
        {
            Utils.WaitAndPerformCyclic(0.1f, fillBallsAmount,
                () =>
                {
                    // Unity's overloaded equality makes this true once the pod has been destroyed,
                    // so late callbacks spawn nothing.
                    if (gameObject == null || this == null)
                        return;
                    
                    FillBall ball = Instantiate(fillBallTemplate, ballsSpawnPoint.position, Quaternion.identity);

                    int ammount = capacity / fillBallsAmount;
                    
                    ball.Init(ammount, _shellSkin.CurSkin, _paintSkin.CurSkin);
                            
                    ball.Rigidbody.AddForce(transform.up * fillBallsForce, ForceMode.Impulse);
                    
                    Logger.Log($"{_logStart} [ParicleRain] Capacity / fillBallsAmount: {ammount}");
                });
            // Fires as soon as the spawns are scheduled, not after they finish.
            BallsSpillHappened?.Invoke();
        }

        if(_requiredParticles != null)
            _requiredParticles.Play();
        // Zeroing the count makes HaveBalls false. ReadyToSpawn then stays false, so the spill
        // runs once per fill, and the empty state starts the destroy countdown.
        currentAmount = 0;
        ballsModel.SetActive(false);
        // audioPlayed is never reset, so the drain sound plays at most once per pod.
        if (!audioPlayed)
             DrainSound();
    }

    [ContextMenu("Fill")]
    public void Fill()
    {
        // Sets a fixed amount of 100 and shows the ball model again, which lets ReadyToSpawn
        // become true again.
        currentAmount = 100;
        particles.Stop();
        ballsModel.SetActive(true);
    }

    /// <summary>
    /// A grab stops idle counting. Only an interactor carrying a HandController marks the pod as in
    /// hand and records the Player that Delete later uses.
    /// </summary>
    public void OnSelectEntered()
    {
        _notUsed = false;
        _notUsedPassedTime = 0;
        if (_interactable.selectingInteractor != null &&
            _interactable.selectingInteractor.transform.TryGetComponent(out HandController hand))
        {
            _inHand = true;
            _owner = hand.Player;
        }
    }

    /// <summary>
    /// Start made the body kinematic, so the pod stays put until its first release. After that it
    /// falls freely and the idle timer starts counting.
    /// </summary>
    public void OnSelectExited(SelectExitEventArgs eventArgs)
    {
        _rb.isKinematic = false;
        _inHand = false;
        _notUsed = true;
    }

    /// <summary>
    /// Called from FixedUpdate, so Time.deltaTime is the fixed step. With maxUnuseTime 30, deletion
    /// happens after about 30 seconds of accumulated idle steps.
    /// </summary>
    private void NotUsedTimerTick()
    {
        if (_notUsedPassedTime >= maxUnuseTime)
        {
            _notUsed = false;
            _notUsedPassedTime = 0;
            Delete();
            return;
        }

        _notUsedPassedTime +=Time.deltaTime;
    }

    public void ChangeCollidersActiveState(bool state)
    {
        for (int i = 0; i < _colliders.Count; i++)
        {
            _colliders[i].enabled = state;
        }
    }

    private IEnumerator DestroyRoutine(float waitTime)
    {
        yield return Utils.WaitForSeconds(waitTime);
        Delete();
    }

    /// <summary>
    /// Online, the server destroys the pod only if it owns it. The owning client routes removal
    /// through Player.DestroyOwnPod and resolves the local player if nobody ever grabbed the pod.
    /// Other clients do nothing. Offline, the pod is destroyed directly.
    /// </summary>
    private void Delete()
    {
        if (Utils.IsOnline)
        {
            if (IsServer)
            {
                if (IsOwnedByServer)
                {
                    Destroy(gameObject);
                }
                
                return;
            }
            
            NetworkObject playerObj = NetworkManager.Singleton.LocalClient.PlayerObject;
            
            if (OwnerClientId == playerObj.OwnerClientId)
            {
                if (_owner == null)
                {
                     _owner = playerObj.GetComponent<Player>();
                }
                
                _owner.DestroyOwnPod(this);
                
                return;
            }
            
            return;
        }
        
        Destroy(gameObject);
    }

    [ServerRpc]
    public void DeleteServerRpc()
    {
        NetworkManager networkManager = NetworkManager;

        // Skips destruction when the network manager is missing or no longer listening.
        if (networkManager == null || !networkManager.IsListening)
            return;

        Destroy(gameObject);
    }
    
    /// <summary>
    /// Writes the toggled state into the animator, which is where non-owners read it in
    /// NetworkAnimate.
    /// </summary>
    public void LidOpen()
    {
        LidOpenValue = !LidOpenValue;
        animator.SetBool("Opened", LidOpenValue);
    }

    public void DrainSound()
    {
        float ogVolume = audioSource.volume;
        audioPlayed = true;
        audioSource.volume = 0.5f;
        // Random.Range with ints excludes the upper bound, so any index is valid. An empty array
        // makes the lookup throw.
        audioSource.clip = drain[UnityEngine.Random.Range(0, drain.Length)];
        audioSource.PlayOneShot(audioSource.clip);
        audioSource.volume = ogVolume;
    }

    private void PopOpenSound()
    {
        audioSource.clip = popOpen[UnityEngine.Random.Range(0, popOpen.Length)];
        audioSource.PlayOneShot(audioSource.clip);
    }

    /// <summary>
    /// The local flag serves offline use. Online, only the owner's write reaches the network
    /// variable, which FixedUpdate then applies on every peer.
    /// </summary>
    public void UpdateVisualsState(bool state)
    {
        visual.SetActive(state);
        
        renderEnabled = state;
        
        if(IsOwner)
            _networkRenderEnabled.Value = state;
    }

    public void UpdateLayer(bool pod)
    {
        int layer = pod ? LayerMask.NameToLayer("Pod") : LayerMask.NameToLayer("Interactable");
        this.gameObject.layer = layer;
        // The grab volume must share the root's layer so both move between Pod and Interactable
        // together.
        grabVolume.layer = layer;
    }

    public override void OnNetworkSpawn()
    {
        base.OnNetworkSpawn();

        // Clients set their particles by ownership and subscribe to skin changes. The server never
        // subscribes, which is why OnDestroy skips the unsubscribe there.
        if (!IsServer)
        {
            InitInteractableState(IsOwner);
            
            InitPaintballSkins();
        }
        else
        {
            transform.localScale = Vector3.one;
            InitInteractableState(false);
        }
    }

    public override void OnDestroy()
    {
        base.OnDestroy();

        if (IsServer)
            return;
        
        _shellSkin.CurSkinChanged -= OnShellSkinChanged;
    }

    public override void OnGainedOwnership()
    {
        InitInteractableState(true);
    }

    public override void OnLostOwnership()
    {
        InitInteractableState(false);
    }

    /// <summary>
    /// The owner shows the local particle object and other peers show the networked one, and
    /// ParticleRain plays whichever is chosen. Offline returns early, so the choice made in Start
    /// stands.
    /// </summary>
    private void InitInteractableState(bool isOwner)
    {
        if (!Utils.IsOnline)
            return;
        
        if (_interactable == null)
            _interactable = GetComponent<XRGrabInteractable>();
        
        networkParticles.gameObject.SetActive(!isOwner);
        particles.gameObject.SetActive(isOwner);
        
        _requiredParticles = isOwner ? particles : networkParticles;
    }

    public void UpdateVisualsInfo(VisualsInfo info)
    {
        if (info is PodSkinInfo podVisuals)
        {
            visual = podVisuals.gameObject;
            particles = podVisuals.Particles;
            networkParticles = podVisuals.NetworkParticles;
            _requiredParticles = IsLocal ? particles : networkParticles;
            ballsModel = podVisuals.BallsModel;
            // The animator is disabled with its avatar cleared, then re-enabled with the new
            // avatar in the callback passed to Utils.W1Frame. That callback first checks the
            // animator still exists.
            animator.avatar = null;
            animator.enabled = false;

            Utils.W1Frame(() =>
            {
                if (animator != null)
                {
                    animator.enabled = true;
                    animator.avatar = podVisuals.Avatar;
                }
            });

            var ballsRenderer = podVisuals.BallsModel.GetComponent<MeshRenderer>();
            // This reads the particles field just reassigned above, so it gets the new skin's
            // renderer.
            var particlesRenderer = particles.GetComponent<Renderer>();
            var networkParticlesRenderer = networkParticles.GetComponent<Renderer>();
            

            // The list is rebuilt with the balls, particles and network particles renderers so
            // that ApplyShellSkin colours all three.
            _ballsRenderers.Clear();
            _ballsRenderers.Add(ballsRenderer);
            _ballsRenderers.Add(particlesRenderer);
            _ballsRenderers.Add(networkParticlesRenderer);

            OnShellSkinChanged();

            // Only LOD 0 is kept, now holding the skinned mesh and the ball renderer. SetLODs
            // receives a one-element array, so any other levels are dropped.
            var lod = _lodGroup.GetLODs()[0];
            lod.renderers = new Renderer[2];
            lod.renderers[0] = podVisuals.GetComponentInChildren<SkinnedMeshRenderer>();
            lod.renderers[1] = ballsRenderer;
            _lodGroup.SetLODs(new []{lod});

            Logger.Log($"{_logStart} [Player {OwnerClientId}] Visuals info was updated!", this);
        }
    }
    
    private void InitPaintballSkins()
    {
        ApplyShellSkin(_shellSkin.CurSkin);
        
        _shellSkin.CurSkinChanged += OnShellSkinChanged;
    }
    
    private void OnShellSkinChanged()
    {
        ApplyShellSkin(_shellSkin.CurSkin);
    }
    
    /// <summary>
    /// One MaterialPropertyBlock sets _BaseColor on every renderer in _ballsRenderers. This
    /// replaces any block already on them and leaves the shared materials unchanged.
    /// </summary>
    private void ApplyShellSkin(ColorSkinItem skin)
    {
        Logger.Log($"{_logStart} [Player {OwnerClientId}] Applying shell skin {skin.name}");

        var color = skin.Color;
        int propertyID = Shader.PropertyToID("_BaseColor");

        var propertyBlock = new MaterialPropertyBlock();
        
        propertyBlock.SetColor(propertyID, color);

        for (int i = 0; i < _ballsRenderers.Count; i++)
        {
            var renderer = _ballsRenderers[i];
            renderer.SetPropertyBlock(propertyBlock);
        }
    }
}
