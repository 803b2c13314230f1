/*
 * Networked paintball magazine. Init takes capacity from the marker's stats and, on non-server
 * instances, subscribes to the marker's ShotHappened so each shot removes one ball. Fill balls
 * entering the trigger recolour the shell and add ammo while the lid is open or FastLoader is set,
 * and nearby local pods open the lid automatically. When the lid is open, balls remain and the
 * loader is tipped past 100 degrees, the balls pour out; the owner relays this through a server
 * RPC to other clients. Non-owner clients mirror lid and ball visibility from animator parameters,
 * and requiredBallsParticles is chosen in Init offline or in NetworkSpawn online.
 */
using System.Collections.Generic;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class Paintball_Loader : NetworkBehaviour, IShakeable
{
    #region Unity serialized fields
    public bool FastLoader;
    public GameObject balls;
    public GameObject Visuals;            // visible game objects to client
    public ParticleSystem ballsParticles;
    public ParticleSystem NetworkBallsParticles;
    public Animator animator;
    public Rigidbody rb;
    public TMP_Text ballsCount;
    public AudioSource audioSource;       // main audio source for magazine
    public ShakeSoundPerformer _shakesoundperf;
    public AudioClip[] drain;             // AudioClip array where drainage sound effects are located
    public AudioClip[] popOpen;           // AudioClip array where opening lid sound effects are located
    [Range(0, 5)]
    public float networkSpawnDelay;
    #endregion

    private const string _fillBallLayer = "Loader";
    private const string _podLayer = "Pod";
    /// <summary>
    /// Evaluates as IsOffline || (IsOnline &amp;&amp; IsOwner), since &amp;&amp; binds tighter than
    /// ||.
    /// </summary>
    private bool localPlayerLoader => Utils.IsOffline || Utils.IsOnline && NetworkObject.IsOwner;

    #region Private variables
    private int _capacity;
    private Paintball_Marker _marker;
    private bool lidOpen;
    private bool ballsActive;
    private readonly List<Paintball_Pod> _closePods = new List<Paintball_Pod>();
    #endregion

    #region Variables with function get; set;
    private bool LidOpenValue
    {
        get => lidOpen;
        set
        {
            if (lidOpen == value)
                return;

            lidOpen = value;
        }

    }

    public int Capacity => _capacity;

    private int currentAmount;                     // current amount of paintballs in magazine
    public int CurrentAmount
    {
        get => currentAmount;
        set
        {
            currentAmount = value;
            OnCurrentAmountChanged();
        }

    }
    #endregion

    private ParticleSystem requiredBallsParticles;

    private ColorSkinItem _networkShellSkin;
    public ColorSkinItem NetworkShellSkin => _networkShellSkin;

    private ColorSkinItem _networkPaintSkin;
    public ColorSkinItem NetworkPaintSkin => _networkPaintSkin;

    private const string _logStart = "[Paintball_Loader]";

    public void Init(Paintball_Marker marker)
    {
        // Only the local player's loader stores the marker and capacity; other instances leave
        // them unset.
        if (!localPlayerLoader)
            return;

        _marker = marker;

        _capacity = marker.Stats.LoaderCapacity;

        if (Utils.IsOffline)
        {
            requiredBallsParticles = ballsParticles;
        }

        if (Utils.IsNotServer)
        {
            _marker.ShotHappened -= OnShotHappened;
            _marker.ShotHappened += OnShotHappened;

            _shakesoundperf.Init(this, _marker.Interactable);
        }

        ballsCount.gameObject.SetActive(localPlayerLoader);

        OnCurrentAmountChanged();
    }

    public void ApplyShellSkinOffline(ColorSkinItem skin)
    {
        if (Utils.IsOnline)
            return;

        ApplyShellSkin(skin);
    }

    /// <summary>
    /// Online only: each skin is stored and logged when it changes, and only the shell skin is
    /// applied to visuals; the paint skin is just exposed through NetworkPaintSkin.
    /// </summary>
    private void ApplyPaintballSkins(ColorSkinItem shellSkin, ColorSkinItem paintSkin)
    {
        if (Utils.IsOffline)
            return;

        if (_networkShellSkin != shellSkin)
        {
            _networkShellSkin = shellSkin;
            ApplyShellSkin(shellSkin);

            Logger.Log($"{_logStart} Network shell skin changed to " + _networkShellSkin.name);
        }

        if (_networkPaintSkin != paintSkin)
        {
            _networkPaintSkin = paintSkin;
            Logger.Log($"{_logStart} Network paint skin changed to " + _networkPaintSkin.name);
        }
    }

    private void ApplyShellSkin(ColorSkinItem skin)
    {
        Logger.Log($"{_logStart} [Player {OwnerClientId}] Applying shell skin {skin.name}");

        int _baseColorID = Shader.PropertyToID("_BaseColor");
        MaterialPropertyBlock block = new MaterialPropertyBlock();

        block.SetColor(_baseColorID, skin.Color);
        balls.GetComponent<Renderer>().SetPropertyBlock(block);
        if (requiredBallsParticles != null)
            requiredBallsParticles.GetComponent<Renderer>().SetPropertyBlock(block);
    }

    public override void OnDestroy()
    {
        if (_marker != null)
        {
            _marker.ShotHappened -= OnShotHappened;
        }

        base.OnDestroy();
    }

    #region Fillball & lidInteraction
    private void OnTriggerEnter(Collider other)
    {
        // Fill balls are handled on every instance, while pods only matter to the local player's
        // loader.
        if (other.gameObject.layer == LayerMask.NameToLayer(_fillBallLayer))
        {
            OnFillBallEnter(other);
        }
        else if (other.gameObject.layer == LayerMask.NameToLayer(_podLayer))
        {
            if (!localPlayerLoader)
                return;

            OnPodEnter(other);
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (!localPlayerLoader)
            return;

        if (other.gameObject.layer == LayerMask.NameToLayer(_podLayer))
        {
            OnPodExit(other);
        }
    }

    private void OnFillBallEnter(Collider other)
    {
        if (other.gameObject.TryGetComponent(out FillBall ball))
        {
            // The skin updates even with the lid shut, and the fill ball is destroyed in every
            // case, including when it has no FillBall component.
            ApplyPaintballSkins(ball.ShellSkin, ball.PaintSkin);

            if (LidOpenValue || FastLoader)
            {
                if (CurrentAmount < _capacity)
                    CurrentAmount += ball.FillAmount;
            }
        }

        Destroy(other.gameObject);
    }

    private void OnPodEnter(Collider other)
    {
        if (FastLoader)
            return;

        if (other.transform.root.TryGetComponent(out Paintball_Pod pod))
        {
            // Pods that are not local are ignored, so only the local player's own pods drive the
            // lid.
            if (!pod.IsLocal)
                return;

            _closePods.Add(pod);

            if (!LidOpenValue)
                OpenLid(true);
        }
    }

    private void OnPodExit(Collider other)
    {
        if (FastLoader)
            return;

        if (other.transform.root.TryGetComponent(out Paintball_Pod pod))
        {
            if (!pod.IsLocal)
                return;

            _closePods.Remove(pod);
            if (LidOpenValue)
            {
                // The delayed check through Utils.W1 closes the lid only if it is still open and
                // no local pods remain nearby.
                Utils.W1(() =>
                {
                    if (LidOpenValue && _closePods.Count == 0)
                        CloseLid(true);
                });
            }
        }
    }
    #endregion

    private void OnCurrentAmountChanged()
    {
        if (!localPlayerLoader)
            return;

        // The ball mesh shows only above 5 balls: 5 hides it, 6 shows it.
        bool ballsState = CurrentAmount > 5 ? true : false;
        UpdateBallsState(ballsState);

        if (ballsCount.gameObject.activeInHierarchy)
            ballsCount.text = CurrentAmount.ToString();
    }

    /// <summary>
    /// Acos of the normalised dot product gives the angle between the loader's up and world up: 180
    /// degrees when upside down returns true, 90 degrees when lying on its side returns false.
    /// </summary>
    private bool CheckView()                 // Method to detect when loader is tilted far enough for the balls to pour out
    {
        Vector3 _playerForward_Axis = transform.up;
        Vector3 _reference_Axis = Vector3.up;

        float angle = Vector3.Dot(_playerForward_Axis, _reference_Axis);

        float magnitudeMultiplied = _reference_Axis.magnitude * _playerForward_Axis.magnitude;

        float angleBetweenAxis = Mathf.Acos(angle / magnitudeMultiplied) * Mathf.Rad2Deg;

        return angleBetweenAxis > 100.0f;
    }

    #region LidFeedBack
    public void OpenLid(bool needFeedback)
    {
        LidOpenValue = true;

        if (needFeedback)
        {
            animator.SetBool("LidOpen", LidOpenValue);
            PopOpenSound();
        }
    }

    public void CloseLid(bool needFeedback)
    {
        LidOpenValue = false;

        if (needFeedback)
        {
            animator.SetBool("LidOpen", LidOpenValue);
        }
    }
    #endregion

    private void FixedUpdate()
    {
        // Other clients get the rain through the server RPC, which relays to every client; the
        // owner skips the relayed call because it already poured locally.
        if ((CurrentAmount > 0) & LidOpenValue & CheckView())
        {
            ParticleRain(true);

            if (Utils.IsOnline)
            {
                if (IsOwner)
                {
                    TriggerParticleRainServerRpc();
                }
            }
        }

        // Non-owner clients copy lid and ball state from the animator every physics step instead
        // of tracking ammo themselves.
        if (Utils.IsClient && !IsOwner)
        {
            NetworkAnimate();
        }
    }

    private void ParticleRain(bool local)
    {
        ParticleSystem.EmissionModule em = requiredBallsParticles.emission;
        ParticleSystem.Burst burst = em.GetBurst(0);

        if (local)
        {
            // Each burst cycle stands for ten balls, e.g. 47 balls give 4 cycles; remote copies
            // use capacity because they do not track the count.
            burst.cycleCount = CurrentAmount / 10;
        }
        else
        {
            burst.cycleCount = _capacity / 10;
        }
        em.SetBurst(0, burst);

        requiredBallsParticles.Stop();
        requiredBallsParticles.Play();

        // Pouring always empties the magazine.
        CurrentAmount = 0;

        DrainSound();

        if (local)
        {
            UpdateBallsState(false);
        }
    }

    private void NetworkAnimate()
    {
        LidOpenValue = animator.GetBool("LidOpen");
        ballsActive = animator.GetBool("BallsActive");

        balls.SetActive(ballsActive);
    }

    [ServerRpc]
    private void TriggerParticleRainServerRpc()
    {
        if (Utils.HasClients)
        {
            TriggerParticleRainClientRpc();
        }
    }

    [ClientRpc]
    private void TriggerParticleRainClientRpc()
    {
        if (IsOwner)
            return;

        ParticleRain(false);
    }

    public override void OnNetworkSpawn()
    {
        // Non-server instances choose their particle system only after networkSpawnDelay plus one
        // second.
        if (!IsServer)
        {
            Utils.WaitAndPerform(networkSpawnDelay + 1f, NetworkSpawn, false);
        }
    }

    private void NetworkSpawn()
    {
        // Loaders owned by another client use the network particle system; the local player's
        // loader uses the local one.
        if (OwnerClientId != Utils.LocalPlayerId)
        {
            NetworkBallsParticles.gameObject.SetActive(true);
            ballsParticles.gameObject.SetActive(false);
            requiredBallsParticles = NetworkBallsParticles;
        }
        else
        {
            NetworkBallsParticles.gameObject.SetActive(false);
            ballsParticles.gameObject.SetActive(true);
            requiredBallsParticles = ballsParticles;
        }
    }

    public bool CanShoot()
    {
        // Online players in an infinite-ammo mode can always shoot, whatever the count.
        if (Utils.IsOnline)
        {
            if (_marker.Owner != null)
            {
                if (_marker.Owner.Network.PlayerModeInfo.InfiniteAmmo)
                    return true;
            }
        }

        return CurrentAmount > 0;
    }

    public void Fill()
    {
        Logger.Log($"{_logStart} Balls amount before reload: {CurrentAmount}");
        CurrentAmount = _capacity;
        UpdateBallsState(true);
        Logger.Log($"{_logStart} Balls amount after reload: {CurrentAmount}");
    }

    private void OnShotHappened()
    {
        _shakesoundperf.ShakeBalls();

        // The count is clamped at zero rather than going negative.
        if (CurrentAmount - 1 < 0)
        {
            CurrentAmount = 0;
            return;
        }

        CurrentAmount--;
    }

    public void LidState()
    {
        LidOpenValue = !LidOpenValue;
        animator.SetBool("LidOpen", LidOpenValue);

        // Only opening plays a sound; closing is silent.
        if (LidOpenValue)
            PopOpenSound();
    }

    private void PopOpenSound()
    {
        audioSource.clip = popOpen[Random.Range(0, popOpen.Length)];
        if (audioSource.clip != null) audioSource.PlayOneShot(audioSource.clip);
    }

    private void DrainSound()
    {
        audioSource.clip = drain[Random.Range(0, drain.Length)];
        if (audioSource.clip != null) audioSource.PlayOneShot(audioSource.clip);
    }

    private void UpdateBallsState(bool active)
    {
        ballsActive = active;
        balls.SetActive(active);
        animator.SetBool("BallsActive", ballsActive);
    }
}
