/*
 * Fires paintballs forward from this transform and replays remote shots on other clients. Shots
 * come from the middle mouse button, or from Utils.WaitAndPerform when auto-shoot is set. A local
 * shot spawns its ball immediately and, when online, sends the position, direction and spread to
 * the server. The server increments a shot counter and stores those values in server-written
 * network variables. Each frame, non-owners compare their own count with that counter and spawn a
 * copy from the stored values.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class CameraShooter : NetworkBehaviour
{
    [SerializeField] private Paintball _paintballTemplate;
    [SerializeField] private bool _autoShoot;
    [SerializeField] private float _shootDelay;

    [SerializeField] private ColorSkinItem _skin;
    [SerializeField] private ColorSkinItem _paintSkin;

    /// <summary>
    /// Incremented once per shot by the server; other clients use it to detect new shots.
    /// </summary>
    private readonly NetworkVariable<int> _networkShootCount = new(0, 
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    /// <summary>
    /// This and the next two variables hold only the most recent shot.
    /// </summary>
    private readonly NetworkVariable<Vector3> _networkBarrelPosition = new(default, 
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<Vector3> _networkBarrelForward = new(default,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private readonly NetworkVariable<Vector3> _networkSpread = new(default,
        NetworkVariableReadPermission.Everyone, NetworkVariableWritePermission.Server);
    private int _shootCount;
    private bool _canEliminate;

    private Player _owner;

    private void Start()
    {
        // The owning Player is found on the hierarchy root and passed to each paintball.
        _owner = transform.root.GetComponent<Player>();

        if (_autoShoot)
        {
            Utils.WaitAndPerform(_shootDelay, Shoot, true);
        }
    }

    private void Update()
    {
        if (_autoShoot)
        {
            return;
        }

        if (IsOwner || Utils.IsOffline)
        {
            if (Mouse.current.middleButton.wasPressedThisFrame)
            {
                Shoot();
            }
            else if (Keyboard.current.quoteKey.wasPressedThisFrame)
            {
                // The quote key toggles the flag passed to the owner's paintballs.
                _canEliminate = !_canEliminate;
                Logger.Log("CameraShooter can eliminate was changed to " + _canEliminate);
            }
        }
        else if (_shootCount < _networkShootCount.Value)
        {
            NetworkShootRoutine();
            _shootCount = _networkShootCount.Value;
        }
    }

    private void Shoot()
    {
        Vector3 shootPosition = transform.position + transform.forward * 0.25f;
        // insideUnitCircle is 2D, so the spread lies in world X and Y with Z zero and a magnitude
        // of at most 1.
        Vector3 spread = Random.insideUnitCircle * 1;

        InstantiatePaintball(shootPosition, transform.forward, spread, _canEliminate);

        if (Utils.IsOnline)
        {
            NetworkShootHappenedServerRpc(shootPosition, transform.forward, spread);
        }
    }

    private void InstantiatePaintball(Vector3 shootPosition, Vector3 shootForward, Vector3 spread, bool localPlayerBall)
    {
        // Adds a second 0.25 offset, so a local ball spawns 0.5 units ahead. Replicated balls
        // match this, because the stored position already includes the first offset.
        shootPosition += shootForward * 0.25f;

        Paintball paintball = Instantiate(_paintballTemplate, shootPosition, Quaternion.identity);

        // A forward of (0,0,1) and a spread of (0.5,-0.3,0) give a force of (0.5,-0.3,200),
        // applied in the default Force mode.
        Vector3 force = shootForward * 200 + spread;

        paintball.Rigidbody.AddForce(force);
        paintball.BeingShot(true);
        // Remote copies always pass false for the flag, while a local shot passes the eliminate
        // toggle.
        paintball.Init(localPlayerBall, _owner, _skin, _paintSkin);
    }

    [ServerRpc]
    private void NetworkShootHappenedServerRpc(Vector3 barrelPosition, Vector3 barrelForward, Vector3 spread)
    {
        var networkManager = NetworkManager;

        // Returns early when no network session is listening.
        if (networkManager is null || !networkManager.IsListening)
        {
            return;
        }

        _networkShootCount.Value++;
        _networkBarrelPosition.Value = barrelPosition;
        _networkBarrelForward.Value = barrelForward;
        _networkSpread.Value = spread;
    }

    private void NetworkShootRoutine()
    {
        InstantiatePaintball(_networkBarrelPosition.Value, _networkBarrelForward.Value, _networkSpread.Value, false);
    }
}
